#!/bin/bash
# Starts the SAML identity provider stand-in (server.py, settings in config.json) in the background.
# Usage: start.sh [port] [config.json]   metadata at http://127.0.0.1:PORT/metadata (default port 8090)
#        start.sh stop                  stop it (same as stop.sh)
# Makes the IdP's signing key pair (run/idp.key, run/idp.crt) once and trusts the certificate in
# Mono's machine Trust store (the service checks the IdP certificate with PeerOrChainTrust), and a
# signing certificate for the service (run/sp.*, below). A second IdP on another port (a test's):
# python3 server.py --port P --config C --cert run/idp.crt --key run/idp.key, after this script ran.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
run="$dir/run"
if [ "$1" = "stop" ]; then exec "$dir/stop.sh"; fi
port=${1:-8090}
config=${2:-$dir/config.json}
mkdir -p "$run"
if ! /usr/bin/python3 -c 'import xmlsec, lxml, cryptography' 2>/dev/null; then
    apt-get -o DPkg::Lock::Timeout=300 install -y python3-lxml python3-xmlsec python3-cryptography >/dev/null
fi
if [ ! -f "$run/idp.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=SAML identity provider stand-in $(date +%s%N)" \
        -keyout "$run/idp.key" -out "$run/idp.crt" 2>/dev/null
fi
certmgr -add -c -m Trust "$run/idp.crt" >/dev/null 2>&1 || true
# The service trusts an identity provider by putting its metadata certificates into the machine's
# TrustedPeople store (Mono lacks that store until it exists); ITfoxtec's netstandard build checks
# peers in the current user's TrustedPeople, so this user's store is made the machine's.
user_certs="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs"
mkdir -p /usr/share/.mono/certs/TrustedPeople "$user_certs"
[ -L "$user_certs/TrustedPeople" ] || rmdir "$user_certs/TrustedPeople" 2>/dev/null || true
[ -e "$user_certs/TrustedPeople" ] || ln -s /usr/share/.mono/certs/TrustedPeople "$user_certs/TrustedPeople"
# The service signs its requests with a certificate it finds in the machine's stores: one for
# 127.0.0.1 (run/sp.crt, key in run/sp.pfx, password "standin") is made once and put into Mono's
# machine "My" store (SHA1/3DES protection: the PKCS#12 form Mono reads).
if [ ! -f "$run/sp.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" \
        -keyout "$run/sp.key" -out "$run/sp.crt" 2>/dev/null
    openssl pkcs12 -export -in "$run/sp.crt" -inkey "$run/sp.key" -out "$run/sp.pfx" -passout pass:standin \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 2>/dev/null
    certmgr -add -c -m -p standin My "$run/sp.pfx" >/dev/null 2>&1 || true
fi
if [ -f "$run/idp.pid" ] && kill -0 "$(cat "$run/idp.pid")" 2>/dev/null; then
    echo "SAML IdP stand-in already running (pid $(cat "$run/idp.pid"))"; exit 0
fi
nohup /usr/bin/python3 "$dir/server.py" --port "$port" --config "$config" --cert "$run/idp.crt" --key "$run/idp.key" \
    >"$run/idp.log" 2>&1 &
echo $! > "$run/idp.pid"
for i in $(seq 1 50); do
    if curl -s -o /dev/null "http://127.0.0.1:$port/metadata"; then
        echo "SAML IdP stand-in running (pid $(cat "$run/idp.pid")), metadata http://127.0.0.1:$port/metadata"; exit 0
    fi
    sleep 0.2
done
echo "SAML IdP stand-in did not start; see $run/idp.log" >&2
cat "$run/idp.log" >&2
exit 1
