#!/usr/bin/env bash
# Starts PrisaVan on this Linux machine under Mono: builds what is missing, then runs the
# built PrisaVan.exe with the arguments given (for example --startup).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Release/net48
[ -f "$out/PrisaVan.exe" ] || dotnet build "$root/src/PrisaVan.csproj" -c Release -nologo -v quiet
source "$root/stubs/env.sh"
on_display mono "$out/PrisaVan.exe" "$@"
