#!/bin/bash
# Stops the SAML identity provider stand-in started by start.sh.
dir=$(cd "$(dirname "$0")" && pwd)
if [ -f "$dir/run/idp.pid" ]; then
    kill "$(cat "$dir/run/idp.pid")" 2>/dev/null || true
    rm -f "$dir/run/idp.pid"
fi
echo "SAML IdP stand-in stopped"
