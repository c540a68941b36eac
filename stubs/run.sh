#!/usr/bin/env bash
# Starts XPhone with its stand-ins: builds it, lays stubs/ into the program folder, starts the stand-in
# servers (each stubs/*/start.sh), and runs `mono XPhone.exe` (under xvfb-run when there is no display).
# XPHONE_OUT sets the program folder (default: bin/run). Arguments go to XPhone.exe.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out=${XPHONE_OUT:-$root/bin/run}
dotnet build "$root/XPhone.csproj" -nologo -v q -o "$out"
bash "$root/stubs/lay.sh" "$out"
for start in "$root"/stubs/*/start.sh; do [ -f "$start" ] && . "$start"; done
cd "$out"
if [ -n "$DISPLAY" ]; then exec mono XPhone.exe "$@"; else exec xvfb-run -a -s "-screen 0 1400x900x24" mono XPhone.exe "$@"; fi
