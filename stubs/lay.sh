#!/usr/bin/env bash
# Lays the stand-ins from stubs/ into a program folder (the build output), where the program looks for its tools:
# each stubs/*/lay.sh is sourced with $stubs, $out and $tools set.
# Usage: stubs/lay.sh OUTDIR
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out=$(mkdir -p "$1" && cd "$1" && pwd)
tools="$out/tools"
mkdir -p "$tools" "$out/assets"
for part in "$stubs"/*/lay.sh; do [ -f "$part" ] && . "$part"; done
true
