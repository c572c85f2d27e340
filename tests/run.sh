#!/usr/bin/env bash
# Builds PrisaVan and its tests, then runs them under Mono with the stand-ins of stubs/ (MAPS
# with auth codes for the tests, the update server with a placeholder MSI), in a throw-away
# profile (HOME, XDG_DATA_HOME, TMPDIR, and MONO_REGISTRY_PATH for the machine's registry) so
# that no real one is touched.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/tests/PrisaVan.Tests/PrisaVan.Tests.csproj" -c Release -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner=$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
source "$root/stubs/env.sh"

profile=$(mktemp -d)
trap 'stop_servers; rm -rf "$profile"' EXIT
export TMPDIR=$profile
export MAPS_AUTH_CODES=$(python3 -c 'import secrets; print(",".join(secrets.token_hex(4).upper() for _ in range(5)))')
export MAPS_AGENTS=$profile/agents.json MAPS_REPORTS=$profile/reports
HOME=$profile bash "$root/stubs/setup-https.sh"
start_servers "$root/tests/PrisaVan.Tests/bin/Release/net48"
export HOME=$profile XDG_DATA_HOME=$profile/.local/share MONO_REGISTRY_PATH=$profile/registry
status=0
on_display mono "$runner" "$root/tests/PrisaVan.Tests/bin/Release/net48/PrisaVan.Tests.dll" \
    -noshadow -xml "$profile/results.xml" || status=$?
python3 - "$profile/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $status
