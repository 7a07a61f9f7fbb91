#!/bin/bash
# Stand-in for Active Directory: a Samba AD DC for the test domain TEST.LAN (dc1.test.lan) on
# 127.0.0.1, with the LAPS schema attributes added and seeded from the LDIF files beside this script
# (OUs, computers with LAPS values, users, nested groups, a BitLocker recovery object).
# Usage (as root): testdomain.sh start|stop|status DIR
#   start   installs the Debian packages if missing, provisions and seeds DIR if it holds no
#           domain yet, starts samba and waits until LDAP answers on 127.0.0.1:389
#   stop    stops the samba started from DIR
#   status  tells whether it runs and answers
set -euo pipefail

HERE=$(cd "$(dirname "$0")" && pwd)
NCRYPT_KEY_FILE=$HERE/../ncrypt/secret.key
PACKAGES="samba samba-ad-dc winbind krb5-user ldb-tools"
ADMIN_PASSWORD='Test#Admin2024'
ADMINUSER_PASSWORD='Admin#User2024'
PLAINUSER_PASSWORD='Plain#User2024'
NESTEDUSER_PASSWORD='Nested#User2024'

usage() { echo "usage: $0 start|stop|status DIR" >&2; exit 2; }
[ $# -eq 2 ] || usage
ACTION=$1
[ "$ACTION" != start ] || mkdir -p "$2"
[ -d "$2" ] || { echo "$2: no such folder" >&2; exit 1; }
DIR=$(cd "$2" && pwd)
CONF=$DIR/etc/smb.conf
PIDFILE=$DIR/run/samba.pid

install_packages() {
    local p missing=
    for p in $PACKAGES; do
        dpkg-query -W -f='${db:Status-Abbrev}' "$p" 2>/dev/null | grep -q '^ii' || missing="$missing $p"
    done
    [ -z "$missing" ] && return
    echo "Installing$missing"
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
}

resolve_names() {
    grep -qE '\sdc1\.test\.lan(\s|$)' /etc/hosts || echo "127.0.0.1 dc1.test.lan dc1 test.lan" >>/etc/hosts
}

# The LAPS password that stubs/ncrypt's NCryptUnprotectSecret gives back: the Windows LAPS header
# (update time high and low, blob size, flags), then "NCSI" and the UTF-16 JSON XORed with the key file.
encrypted_password() {
    /usr/bin/python3 - "$NCRYPT_KEY_FILE" <<'EOF'
import base64, struct, sys
key = open(sys.argv[1], 'rb').read()
plain = '{"n":"Administrator","t":"1da3c457689c000","p":"Encrypted#Pw01"}'.encode('utf-16-le')
blob = b'NCSI' + bytes(b ^ key[i % len(key)] for i, b in enumerate(plain))
t = 0x1da3c457689c000
print(base64.b64encode(struct.pack('<IIII', t >> 32, t & 0xffffffff, len(blob), 0) + blob).decode())
EOF
}

provision() {
    echo "Provisioning TEST.LAN into $DIR"
    samba-tool domain provision --realm=TEST.LAN --domain=TEST --server-role=dc --dns-backend=NONE \
        --host-name=dc1 --adminpass="$ADMIN_PASSWORD" --targetdir="$DIR" >"$DIR/provision.log" 2>&1 || { tail "$DIR/provision.log" >&2; exit 1; }
    mkdir -p "$DIR/run"
    # Mono's LDAP client binds simply; keep everything on 127.0.0.1 and the pid file in DIR.
    sed -i "/^\[global\]/a\\
	ldap server require strong auth = no\\
	interfaces = lo\\
	bind interfaces only = yes\\
	pid directory = $DIR/run" "$CONF"

    local sam=$DIR/private/sam.ldb
    ldbmodify -H "$sam" --option="dsdb:schema update allowed=true" "$HERE/schema-laps-attributes.ldif" >/dev/null
    ldbmodify -H "$sam" --option="dsdb:schema update allowed=true" "$HERE/schema-laps-computer.ldif" >/dev/null
    samba-tool user create adminuser "$ADMINUSER_PASSWORD" -s "$CONF" -H "$sam" >/dev/null
    samba-tool user create plainuser "$PLAINUSER_PASSWORD" -s "$CONF" -H "$sam" >/dev/null
    samba-tool user create nesteduser "$NESTEDUSER_PASSWORD" -s "$CONF" -H "$sam" >/dev/null
    sed "s|@ENCRYPTED_PASSWORD@|$(encrypted_password)|" "$HERE/seed.ldif" >"$DIR/seed.ldif"
    ldbmodify -H "$sam" "$DIR/seed.ldif" >/dev/null
    touch "$DIR/.seeded"
}

running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }
answers() { ldbsearch -H ldap://127.0.0.1 -s base -b "" defaultNamingContext 2>/dev/null | grep -q '^defaultNamingContext'; }

facts() {
    cat <<EOF
Test domain TEST.LAN (NetBIOS TEST) from $DIR
  server:     127.0.0.1 / test.lan / dc1.test.lan, LDAP port 389 (simple bind)
  base DN:    DC=test,DC=lan
  admin:      Administrator@test.lan / $ADMIN_PASSWORD (CN=Administrator,CN=Users,DC=test,DC=lan)
              adminuser@test.lan / $ADMINUSER_PASSWORD (Domain Admins)
  plain user: plainuser@test.lan / $PLAINUSER_PASSWORD
  nested:     nesteduser@test.lan / $NESTEDUSER_PASSWORD (Finance-Helpdesk, in LAPS-Readers)
  computers:  OU=Workstations: WS-LEGACY01; OU=Finance,OU=Workstations: WS-FIN01, WS-FIN02,
              WS-FIN03; OU=Servers: SRV-APP01, SRV-NOLAPS01 (see $HERE/seed.ldif)
  stop with:  $HERE/testdomain.sh stop $DIR
EOF
}

case $ACTION in
start)
    [ "$(id -u)" -eq 0 ] || { echo "run as root" >&2; exit 1; }
    install_packages
    resolve_names
    if [ ! -f "$CONF" ]; then
        provision
    elif [ ! -f "$DIR/.seeded" ]; then
        echo "$DIR holds an unfinished provisioning; remove it and start again" >&2; exit 1
    fi
    if running; then
        echo "samba already running (pid $(cat "$PIDFILE"))"
    else
        samba -s "$CONF"
    fi
    for _ in $(seq 120); do answers && break; sleep 1; done
    answers || { echo "LDAP does not answer on 127.0.0.1:389 (see /var/log/samba)" >&2; exit 1; }
    facts
    ;;
stop)
    if running; then
        pid=$(cat "$PIDFILE")
        kill "$pid"
        for _ in $(seq 60); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        echo "samba stopped"
    else
        echo "samba not running"
    fi
    ;;
status)
    if running && answers; then echo "running (pid $(cat "$PIDFILE")), LDAP answers"
    elif running; then echo "running (pid $(cat "$PIDFILE")), LDAP does not answer"; exit 1
    else echo "not running"; exit 3; fi
    ;;
*) usage ;;
esac
