#!/usr/bin/env bash
# Starts PrisaVan on this Linux machine under Mono: builds what is missing, starts the MAPS
# stand-in with a one-time auth code for this run (the devices it has linked and its reports
# last from run to run in stubs/maps/) and the update stand-in (UPDATE_VERSION, 1.0.1 by
# default), then runs the built PrisaVan.exe with the arguments given (for example
# --startup). The stand-ins stop when PrisaVan exits.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Release/net48
[ -f "$out/PrisaVan.exe" ] || dotnet build "$root/src/PrisaVan.csproj" -c Release -nologo -v quiet
source "$root/stubs/env.sh"

MAPS_AUTH_CODES=$(python3 -c 'import secrets; print(secrets.token_hex(4).upper())')
MAPS_AGENTS=$root/stubs/maps/agents.json
mkdir -p "$root/stubs/maps"
MAPS_REPORTS=${MAPS_REPORTS:-$root/stubs/maps/reports}
bash "$root/stubs/setup-https.sh"
trap stop_servers EXIT
start_servers "$out"
echo "MAPS stand-in: link this device in Settings with the one-time auth code $MAPS_AUTH_CODES"
echo "MAPS stand-in: telemetry reports are stored in $MAPS_REPORTS"
echo "Update stand-in: serves PrisaVan $UPDATE_VERSION; the installer stand-in records to stubs/bin/msiexec.record"
on_display mono "$out/PrisaVan.exe" "$@"
