#!/usr/bin/env bash
# End-to-end tests, one a job: runs host/start.sh, sends requests with curl through nginx and
# Mono's ASP.NET host to the handler and on to the backend stand-in, and checks what the stand-in
# echoes back; one case puts a small backend of its own (python3) in the stand-in's place.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
passed=0
failed=0

# A large nursery keeps the collector, whose finalizers would close a socket the handler left
# open, from running during these short tests.
MONO_GC_PARAMS=nursery-size=256m bash "$root/host/start.sh" > "$tmp/start.log" 2>&1 &
start=$!
stop() {
    pkill -f "Backend.exe 9901" 2>/dev/null
    kill $start 2>/dev/null
    wait $start 2>/dev/null
    rm -rf "$tmp"
}
trap stop EXIT

check() {
    if eval "$2"; then
        passed=$((passed + 1)); echo "ok: $1"
    else
        failed=$((failed + 1)); echo "FAILED: $1"
    fi
}

# Waits until something listens on the backend's port again.
wait_backend() {
    for i in $(seq 1 20); do
        (: > /dev/tcp/127.0.0.1/9901) 2> /dev/null && return
        sleep 0.5
    done
}

# The first request waits for the build, the host and the handler's initialisation.
for i in $(seq 1 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/ && break
    sleep 1
done

curl -si "http://127.0.0.1:8080/?job=get" > "$tmp/get"
curl -si "http://127.0.0.1:8080/no/such/path" > "$tmp/missing"
check "GET relays status, headers and body" \
    'head -1 $tmp/get | grep -q " 200 " && grep -q "^X-Received-Length: 0" $tmp/get &&
     grep -q "^GET /?job=get HTTP/1.1" $tmp/get && head -1 $tmp/missing | grep -q " 404 "'

check "the handler reads config/bluedragon.properties" \
    'grep -qF "done reading $root\\config\\bluedragon.properties." $tmp/start.log'

check "GET_REAL_PATH maps the path under web/" \
    'tr -d "\r" < $tmp/missing | grep -qx "$root/web/no/such/path"'

head -c 75000 /dev/urandom | base64 -w 0 | head -c 100000 > "$tmp/post"
curl -s -D "$tmp/post.head" --data-binary @"$tmp/post" http://127.0.0.1:8080/ > "$tmp/post.echo"
check "POST of 100000 bytes reaches the backend whole (READ_POST_ARGS)" \
    'grep -q "^X-Received-Length: 100000" $tmp/post.head && tail -c 100000 $tmp/post.echo | cmp -s - $tmp/post'

openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj "/CN=Adapter Test/O=Tests" \
    -keyout "$tmp/client.key" -out "$tmp/client.crt" 2>/dev/null
cert_name() { openssl x509 -in "$tmp/client.crt" -noout -nameopt RFC2253 "$1" | sed 's/^[a-z]*=//'; }
expected="&DN#$(cert_name -subject)&IN#$(cert_name -issuer)&SN#$(cert_name -serial)&END&"
curl -sk --cert "$tmp/client.crt" --key "$tmp/client.key" https://127.0.0.1:8443/ > "$tmp/cert"
curl -sk https://127.0.0.1:8443/ > "$tmp/nocert"
check "GET_CERT sends the client certificate over HTTPS" \
    'tr -d "\r" < $tmp/cert | grep -qxF "$expected" && tr -d "\r" < $tmp/nocert | grep -qx "&END&" &&
     tr -d "\r" < $tmp/nocert | grep -qx "True"'

pkill -f "Backend.exe 9901"
sleep 1
curl -s http://127.0.0.1:8080/ > "$tmp/down"

# A backend whose status line has no code: it reports whether the handler then closes the socket.
python3 - > "$tmp/malformed" <<'EOF' &
import select, socket, struct, time
server = socket.create_server(("127.0.0.1", 9901))
peers, got, req, end = [server], {}, None, time.time() + 20
while req is None and time.time() < end:
    for s in select.select(peers, [], [], 1)[0]:
        if s is server:
            peers.append(server.accept()[0])
            continue
        got[s] = got.get(s, b"") + s.recv(65536)
        if got[s].count(b"\r\n\r\n") == 2:
            req = s
        elif not got[s]:
            peers.remove(s)
head = b"HTTP/1.1 OK\r\n\r\n"
req.sendall(b"\0" + struct.pack(">i", len(head)) + head)
req.settimeout(5)
try:
    print("released" if req.recv(1) == b"" else "more data")
except socket.timeout:
    print("held")
EOF
fake=$!
wait_backend
curl -s "http://127.0.0.1:8080/?job=malformed" > /dev/null
wait $fake
check "a malformed status line from the backend closes its socket" 'grep -qx released $tmp/malformed'

mono "$root/stubs/Backend/bin/Backend.exe" 9901 > /dev/null &
wait_backend
curl -s "http://127.0.0.1:8080/?job=again" > "$tmp/again"
check "a stopped backend is reported, and a started one serves again" \
    'grep -q "Failed to open socket" $tmp/down && grep -q "^GET /?job=again HTTP/1.1" $tmp/again'

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
