#!/bin/sh
# Builds the XBlade filter-driver stand-in (xblade.c) into <outdir>/libXBlade.so with the machine's gcc.
# Usage: stubs/xblade/build.sh <outdir>   (default: the repository's bin/)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/../../bin}
mkdir -p "$out"
${CC:-gcc} -std=gnu11 -O2 -Wall -Wextra -shared -fPIC -fvisibility=hidden -o "$out/libXBlade.so" "$here/xblade.c" -lpthread
