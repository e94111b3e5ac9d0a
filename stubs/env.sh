# Sourced by start.sh and test.sh: builds the stand-ins in stubs/ and sets up the environment in
# which the program runs under Mono. Starts the release feed and download host stand-in, and Xvfb
# where there is no display; stop_stubs ends what it started. Needs root for the hosts file and
# port 443.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/lib"
[ "$stubs/lib/libwinapi.so" -nt "$stubs/winapi.c" ] || gcc -shared -fPIC -O2 -o "$stubs/lib/libwinapi.so" "$stubs/winapi.c" -lX11 -lXext
[ "$stubs/lib/libpangofix.so" -nt "$stubs/pangofix.c" ] || gcc -shared -fPIC -O2 -o "$stubs/lib/libpangofix.so" "$stubs/pangofix.c" -ldl
[ "$stubs/lib/desktop" -nt "$stubs/desktop.c" ] || gcc -O2 -o "$stubs/lib/desktop" "$stubs/desktop.c" -lX11
export HOME="${HOME:-$(cd ~ && pwd)}"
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
# The hosts file points both hosts at this machine, where server.py answers with a certificate
# from a local CA that Mono is told to trust. Each CA's name is its own: cert-sync does not take
# a new CA in place of a trusted one of the same name.
tls="$stubs/lib/tls"
if [ ! -f "$tls/server.crt" ]; then
    mkdir -p "$tls"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZALVIZO stand-in CA $(date +%s%N)" -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=translation-db.example" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:translation-db.example,DNS:raw.githubusercontent.com\n' > "$tls/san.ext"
    openssl x509 -req -days 3650 -in "$tls/server.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial -extfile "$tls/san.ext" -out "$tls/server.crt" 2>/dev/null
fi
cert-sync --user "$tls/ca.crt" >/dev/null
grep -q "translation-db.example" /etc/hosts || echo "127.0.0.1 translation-db.example raw.githubusercontent.com" >> /etc/hosts
python3 "$stubs/server.py" "$tls" 2>"$stubs/lib/server.log" & started_pids+=($!)
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep .1; done
if [ -z "${DISPLAY:-}" ]; then
    # Xvfb takes a free display and writes its number once it is ready.
    display_file=$(mktemp)
    Xvfb -displayfd 3 -screen 0 1920x1080x24 -nolisten tcp 3>"$display_file" >/dev/null 2>&1 & started_pids+=($!)
    for _ in $(seq 100); do [ -s "$display_file" ] && break; sleep .1; done
    export DISPLAY=":$(cat "$display_file")"; rm -f "$display_file"
    "$stubs/lib/desktop" 2>/dev/null & started_pids=($! "${started_pids[@]}")
fi
stop_stubs() { for pid in "${started_pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap stop_stubs EXIT
trap 'exit 1' INT TERM
