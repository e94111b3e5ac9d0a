# Sourced by start.sh and test.sh: builds the stand-ins in stubs/ and sets up the environment in
# which the program runs under Mono. Starts Xvfb where there is no display; stop_stubs ends what
# it started.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/lib"
[ "$stubs/lib/libwinapi.so" -nt "$stubs/winapi.c" ] || gcc -shared -fPIC -O2 -o "$stubs/lib/libwinapi.so" "$stubs/winapi.c" -lX11 -lXext
[ "$stubs/lib/libpangofix.so" -nt "$stubs/pangofix.c" ] || gcc -shared -fPIC -O2 -o "$stubs/lib/libpangofix.so" "$stubs/pangofix.c" -ldl
[ "$stubs/lib/desktop" -nt "$stubs/desktop.c" ] || gcc -O2 -o "$stubs/lib/desktop" "$stubs/desktop.c" -lX11
# Mono takes the user's own config over its global one, where gdi32.dll names libgdiplus.
mkdir -p "$HOME/.mono"
cat > "$HOME/.mono/config" <<CONFIG
<configuration>
  <dllmap dll="user32.dll" target="$stubs/lib/libwinapi.so"/>
  <dllmap dll="gdi32.dll" target="$stubs/lib/libwinapi.so"/>
</configuration>
CONFIG
export LD_PRELOAD="$stubs/lib/libpangofix.so" TZDIR="$stubs/zoneinfo"
started_pids=()
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:87
    Xvfb "$DISPLAY" -screen 0 1920x1080x24 -nolisten tcp >/dev/null 2>&1 & started_pids+=($!)
    for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep .1; done
    "$stubs/lib/desktop" 2>/dev/null & started_pids=($! "${started_pids[@]}")
fi
stop_stubs() { for pid in "${started_pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
