#!/bin/bash
# Stops the Microsoft Graph / Entra ID stand-in started by start.sh and removes its /etc/hosts line.
dir=$(cd "$(dirname "$0")" && pwd)
if [ -f "$dir/run/server.pid" ]; then
    kill "$(cat "$dir/run/server.pid")" 2>/dev/null || true
    rm -f "$dir/run/server.pid"
fi
if grep -q "# graph stand-in" /etc/hosts; then
    grep -v "# graph stand-in" /etc/hosts > /tmp/hosts.graph-stand-in && cat /tmp/hosts.graph-stand-in > /etc/hosts
    rm -f /tmp/hosts.graph-stand-in
fi
echo "graph stand-in stopped"
