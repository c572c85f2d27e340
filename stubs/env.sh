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
