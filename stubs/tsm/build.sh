#!/bin/sh
# Builds the TSM client library stand-in (tsmapi.c) into <outdir>/libtsmapi64.so with the machine's gcc.
# Usage: stubs/tsm/build.sh <outdir>   (default: the repository's bin/)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/../../bin}
mkdir -p "$out"
${CC:-gcc} -std=gnu11 -O2 -Wall -Wextra -shared -fPIC -fvisibility=hidden -o "$out/libtsmapi64.so" "$here/tsmapi.c" -lpthread
