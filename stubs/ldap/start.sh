#!/bin/sh
# Starts the stand-in directory server (OpenLDAP slapd) on ldap://127.0.0.1:38900/ in a fresh data
# folder, waits until it answers and loads seed.ldif. A server that this script started before, from
# any checkout, is stopped first. Stop it with: kill $(cat stubs/ldap/data/slapd.pid)
set -e
DIR=$(cd "$(dirname "$0")" && pwd)
URL=ldap://127.0.0.1:38900/
pkill -f "slapd -f .* -h $URL" || true
while ldapsearch -x -H $URL -b "" -s base >/dev/null 2>&1; do sleep 0.1; done
rm -rf "$DIR/data"
mkdir -p "$DIR/data"
sed "s|DIR|$DIR|g" "$DIR/slapd.conf" > "$DIR/data/slapd.conf"
/usr/sbin/slapd -f "$DIR/data/slapd.conf" -h $URL
until ldapsearch -x -H $URL -b "" -s base >/dev/null 2>&1; do sleep 0.1; done
ldapadd -x -H $URL -D cn=admin,dc=corp -w admin -f "$DIR/seed.ldif" >/dev/null
echo "slapd on $URL, pid $(cat "$DIR/data/slapd.pid")"
