#!/usr/bin/env bash
# Starts the adapter as IIS would host it: nginx (127.0.0.1:8080, and 8443 for HTTPS) hands each
# request to Mono's ASP.NET FastCGI server, which runs ZenreLor.ServletExec.Handler from web/bin;
# the handler forwards it to the backend stand-in from stubs/ at 127.0.0.1:9901. What it writes
# goes to run/. It runs until it is stopped, and then ends what it started.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/run"
mkdir -p "$run"

dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/Backend" -nologo -v q

# The product home, which getBluedragonHome() reads from HKLM; Mono keeps its registry as XML
# files under MONO_REGISTRY_PATH.
key="$run/registry/LocalMachine/software/zenrelor communications/bluedragon server jx 7.1"
mkdir -p "$key"
echo "<values><value name=\"Home\" type=\"string\">$root</value></values>" > "$key/values.xml"

if [ ! -f "$run/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
        -keyout "$run/server.key" -out "$run/server.crt" 2>/dev/null
fi

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

mono "$root/stubs/Backend/bin/Backend.exe" 9901 &
# MONO_IOMAP lets the backslashes of getPropPath() name config/bluedragon.properties.
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" \
    fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /applications=/:"$root/web/" &
nginx -p "$run/" -c "$root/host/nginx.conf" -g "daemon off;" &
wait $!
