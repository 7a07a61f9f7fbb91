#!/bin/bash
# Starts the SMTP stand-in (server.py, Debian's python3-aiosmtpd) in the background on 127.0.0.1.
# Usage: start.sh [folder] [port]     mail is kept as folder/*.eml (default: stubs/smtp/run/mail, port 2525)
#        start.sh stop [port]         stop it (same as stop.sh [port])
# AUTH PLAIN/LOGIN (no TLS) is offered for SMTP_USER / SMTP_PASSWORD (default smtpuser / Smtp-Pass1);
# sending without signing in is allowed unless SMTP_AUTH_REQUIRED=1.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
if [ "$1" = "stop" ]; then shift; exec "$dir/stop.sh" "$@"; fi
folder=${1:-$dir/run/mail}
port=${2:-2525}
mkdir -p "$dir/run" "$folder"
if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
    apt-get -o DPkg::Lock::Timeout=300 install -y python3-aiosmtpd >/dev/null
fi
pidfile="$dir/run/smtp-$port.pid"
if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
    echo "SMTP stand-in already running on port $port (pid $(cat "$pidfile"))"; exit 0
fi
extra=()
if [ "${SMTP_AUTH_REQUIRED:-0}" = "1" ]; then extra+=(--auth-required); fi
nohup /usr/bin/python3 "$dir/server.py" "$folder" --port "$port" --user "${SMTP_USER-smtpuser}" \
    --password "${SMTP_PASSWORD-Smtp-Pass1}" "${extra[@]}" >"$dir/run/smtp-$port.log" 2>&1 &
echo $! > "$pidfile"
for i in $(seq 1 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "SMTP stand-in running (pid $(cat "$pidfile")) on 127.0.0.1:$port, mail in $folder"; exit 0
    fi
    sleep 0.2
done
echo "SMTP stand-in did not start; see $dir/run/smtp-$port.log" >&2
cat "$dir/run/smtp-$port.log" >&2
exit 1
