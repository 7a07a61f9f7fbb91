#!/bin/bash
# Starts the Microsoft Graph / Entra ID stand-in (server.py, data from data.json) in the background.
# Usage: start.sh            start (HTTPS on 127.0.0.1:${GRAPH_PORT:-443}, web proxy on 127.0.0.1:${GRAPH_PROXY_PORT:-3128})
#        start.sh stop       stop it (same as stop.sh)
# The sign-in authority (login.microsoftonline.com) and graph.microsoft.com have no setting in the
# code, so this maps both names to 127.0.0.1 in /etc/hosts and trusts the stand-in's self-signed
# certificate in the system store and in Mono's machine Trust store. It also makes the app's client
# certificate (run/client.crt/.key/.pfx, password "standin") named by data.json and puts it into
# Mono's machine "My" store, where a tenant's certificate thumbprint is looked up.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
run="$dir/run"
if [ "$1" = "stop" ]; then exec "$dir/stop.sh"; fi
mkdir -p "$run"
port=${GRAPH_PORT:-443}
proxy=${GRAPH_PROXY_PORT:-3128}
hosts_line="127.0.0.1 login.microsoftonline.com graph.microsoft.com # graph stand-in"

if ! /usr/bin/python3 -c 'import cryptography' 2>/dev/null; then
    apt-get -o DPkg::Lock::Timeout=300 install -y python3-cryptography >/dev/null
fi
if [ -f "$run/server.pid" ] && kill -0 "$(cat "$run/server.pid")" 2>/dev/null; then
    echo "graph stand-in already running (pid $(cat "$run/server.pid"))"; exit 0
fi

if [ ! -f "$run/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=Graph and Entra ID stand-in $(date +%s%N)" \
        -addext "subjectAltName=DNS:login.microsoftonline.com,DNS:graph.microsoft.com,DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" -keyout "$run/server.key" -out "$run/server.crt" 2>/dev/null
fi
if [ ! -f "$run/client.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=Password reader stand-in app" \
        -keyout "$run/client.key" -out "$run/client.crt" 2>/dev/null
    # SHA1/3DES protection: the PKCS#12 forms Mono can read
    openssl pkcs12 -export -in "$run/client.crt" -inkey "$run/client.key" -out "$run/client.pfx" -passout pass:standin \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 2>/dev/null
fi

# trust the server certificate: system store (curl, python) and Mono's machine store (each made certificate
# has its own subject, since Mono picks an issuer from its store by subject name)
if ! cmp -s "$run/server.crt" /usr/local/share/ca-certificates/graph-stand-in.crt; then
    cp "$run/server.crt" /usr/local/share/ca-certificates/graph-stand-in.crt
    update-ca-certificates >/dev/null 2>&1 || true
fi
certmgr -add -c -m Trust "$run/server.crt" >/dev/null 2>&1 || true
certmgr -add -c -m -p standin My "$run/client.pfx" >/dev/null 2>&1 || true

# name resolution of the two hosts (written in place: /etc/hosts may be a mount)
if ! grep -q "# graph stand-in" /etc/hosts; then echo "$hosts_line" >> /etc/hosts; fi

nohup /usr/bin/python3 "$dir/server.py" --data "${GRAPH_DATA:-$dir/data.json}" --port "$port" --proxy-port "$proxy" \
    --cert "$run/server.crt" --key "$run/server.key" >"$run/server.log" 2>&1 &
echo $! > "$run/server.pid"
for i in $(seq 1 50); do
    if curl -s -o /dev/null "https://login.microsoftonline.com:$port/common/discovery/instance?api-version=1.1"; then
        echo "graph stand-in running (pid $(cat "$run/server.pid")) on https://127.0.0.1:$port, proxy http://127.0.0.1:$proxy"
        echo "client certificate thumbprint: $(openssl x509 -in "$run/client.crt" -noout -fingerprint -sha1 | sed 's/.*=//;s/://g')"
        exit 0
    fi
    sleep 0.2
done
echo "graph stand-in did not start; see $run/server.log" >&2
cat "$run/server.log" >&2
exit 1
