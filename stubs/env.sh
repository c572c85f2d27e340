# Sourced by stubs/run.sh and tests/run.sh: builds the Windows API stand-in and sets up
# what Mono needs to find it (user32.dll on LD_LIBRARY_PATH, kernel32.dll through LD_PRELOAD)
# and the Windows program stand-ins in stubs/bin.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
win32=$stubs/win32/libuser32.dll.so
[ -f "$win32" ] || gcc -shared -fPIC -O2 -o "$win32" "$stubs/win32/win32.c" -lpthread
export PATH="$stubs/bin:$PATH"
export LD_LIBRARY_PATH="$stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# Runs a command on a display: under xvfb-run when DISPLAY is unset.
on_display() {
    if [ -n "${DISPLAY:-}" ]; then LD_PRELOAD="$win32" "$@"
    else xvfb-run -a -s "-screen 0 1280x900x24" env LD_PRELOAD="$win32" "$@"
    fi
}

# Starts the stand-in servers of stubs/Servers (after setup-https.sh has run): MAPS on a free
# loopback port, taking the auth codes in $MAPS_AUTH_CODES, keeping the agents it enrols in the
# file $MAPS_AGENTS and storing reports in $MAPS_REPORTS, and the update server on port 443,
# serving $UPDATE_MSI as version $UPDATE_VERSION (by default 1.0.1 and a placeholder MSI). MAPS's endpoint is written into the agent-config.json of the
# build output folder $1; the shipped file keeps the production one.
start_servers() {
    local server=$stubs/Servers/bin/Release/net10.0/Servers.dll port path
    [ -f "$server" ] || dotnet build "$stubs/Servers/Servers.csproj" -c Release -nologo -v quiet >&2
    export UPDATE_VERSION=${UPDATE_VERSION:-1.0.1}
    if [ -z "${UPDATE_MSI:-}" ]; then
        export UPDATE_MSI=$(mktemp -d)/PrisaVan-$UPDATE_VERSION-x86.msi
        head -c 65536 /dev/urandom > "$UPDATE_MSI"
    fi
    port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    path=$(python3 -c 'import json, sys, urllib.parse; print(urllib.parse.urlparse(json.load(open(sys.argv[1]))["EndpointUrl"]).path)' \
        "$stubs/../src/agent-config.json")
    dotnet "$server" --maps-port "$port" --path "$path" --codes "$MAPS_AUTH_CODES" --agents "$MAPS_AGENTS" --reports "$MAPS_REPORTS" \
        --update-msi "$UPDATE_MSI" --update-version "$UPDATE_VERSION" \
        --update-cert "$stubs/https/cert.pem" --update-key "$stubs/https/key.pem" &
    servers_pid=$!
    until curl -s -o /dev/null "http://127.0.0.1:$port/"; do
        kill -0 "$servers_pid" || return 1
        sleep 0.2
    done
    printf '{\n  "EndpointUrl": "http://127.0.0.1:%s%s"\n}\n' "$port" "$path" > "$1/agent-config.json"
}

stop_servers() {
    [ -z "${servers_pid:-}" ] || kill "$servers_pid" 2>/dev/null || true
}
