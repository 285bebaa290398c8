#!/bin/sh
# Setup step of the TSM client library stand-in (tsmapi.c, libtsmapi64.so): stores a backup archive
# as the object <filespace> <high level> <low level> in the stand-in's store folder, the folder
# TSM_STANDIN_STORE names, as <store>/<filespace>/<high level>/<low level>. A leading '\' of a name
# is dropped, further '\' in the high level make subfolders; the low level is one file name.
# Usage: TSM_STANDIN_STORE=<folder> sh stubs/tsm/store.sh <archive> <filespace> <high level> <low level>
set -e
[ $# -eq 4 ] || { echo "usage: TSM_STANDIN_STORE=<folder> $0 <archive> <filespace> <high level> <low level>" >&2; exit 2; }
[ -n "$TSM_STANDIN_STORE" ] || { echo "TSM_STANDIN_STORE names no store folder" >&2; exit 1; }
strip() { printf '%s' "$1" | sed 's/^[\\/]*//'; }
fs=$(strip "$2"); high=$(strip "$3" | tr '\\' /); low=$(strip "$4")
case "$fs/$low" in /*|*/|*/*/*|*\\*) echo "the filespace and low level must be single names" >&2; exit 1;; esac
[ -n "$high" ] || { echo "the high level is empty" >&2; exit 1; }
mkdir -p "$TSM_STANDIN_STORE/$fs/$high"
cp "$1" "$TSM_STANDIN_STORE/$fs/$high/$low"
echo "stored $1 as $TSM_STANDIN_STORE/$fs/$high/$low"
