#!/usr/bin/env bash
# Start command: builds the setup and the stand-ins where needed, then runs LanteVan_Setup.exe under mono with the
# kernel32 stand-in preloaded and the 3ds Max 2025 / 2026 stand-ins found through ADSK_3DSMAX_x64_<year>.
set -e
root=$(cd "$(dirname "$0")/.." && pwd) bin=$(cd "$(dirname "$0")" && pwd)/bin
exe=$root/src/bin/Release/net48/LanteVan_Setup.exe
if [ ! -f "$exe" ] || [ -n "$(find "$root/src" \( -name bin -o -name obj \) -prune -o -newer "$exe" -print)" ]; then dotnet build "$root/src" -c Release -nologo -v q -clp:NoSummary >&2; fi
[ -f "$bin/kernel32.so" ] && [ "$bin/kernel32.so" -nt "$root/stubs/kernel32.c" ] || { mkdir -p "$bin"; cc -shared -fPIC -o "$bin/kernel32.so" "$root/stubs/kernel32.c"; }
for year in 2025 2026; do
  [ -f "$bin/$year/3dsmax.exe" ] || dotnet build "$root/stubs/3dsmax" -c Release -p:Year=$year -o "$bin/$year" -nologo -v q -clp:NoSummary >&2
  export ADSK_3DSMAX_x64_$year="$bin/$year"
done
run=(env LD_PRELOAD="$bin/kernel32.so" mono "$exe" "$@")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
exec "${run[@]}"
