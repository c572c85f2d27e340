#!/usr/bin/env bash
# Starts PrisaVan on this Linux machine under Mono: builds what is missing, starts the MAPS
# stand-in with a one-time auth code for this run, then runs the built PrisaVan.exe with the
# arguments given (for example --startup). The stand-in stops when PrisaVan exits.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Release/net48
[ -f "$out/PrisaVan.exe" ] || dotnet build "$root/src/PrisaVan.csproj" -c Release -nologo -v quiet
source "$root/stubs/env.sh"

MAPS_AUTH_CODES=$(python3 -c 'import secrets; print(secrets.token_hex(4).upper())')
MAPS_REPORTS=${MAPS_REPORTS:-$(mktemp -d)}
trap stop_servers EXIT
start_servers "$out"
echo "MAPS stand-in: link this device in Settings with the one-time auth code $MAPS_AUTH_CODES"
echo "MAPS stand-in: telemetry reports are stored in $MAPS_REPORTS"
on_display mono "$out/PrisaVan.exe" "$@"
