#!/bin/bash
# Stops the SMTP stand-in started by start.sh on the given port (default 2525).
dir=$(cd "$(dirname "$0")" && pwd)
pidfile="$dir/run/smtp-${1:-2525}.pid"
if [ -f "$pidfile" ]; then
    kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
fi
echo "SMTP stand-in on port ${1:-2525} stopped"
