#!/bin/bash
# setup-db.sh: creates the agent's registry store on the local PostgreSQL (run as root).
# Not a stand-in: it sets up the real database that 014 Pal/Registry/PgSql.cs uses.
#   - role and database "obrotro-confdb" (the role owns the database and its tables),
#     with a password generated here, on this machine;
#   - loads 014_ObrotroFenvavel/src/BrokerAgent/Pal/Registry/schema.sql and content.sql, and sets
#     WakeOnLanEndPoint = 127.0.0.1:9 (no run may broadcast);
#   - writes ConfigDbUser=/ConfigDbPasswd= to /etc/xdl/ctx-jproxy.conf (mode 600), where
#     PgSql reads them; other lines of that file are kept.
# It installs nothing and assumes a running PostgreSQL on localhost:5432, e.g. after
#   apt-get install -y postgresql && pg_ctlcluster 15 main start
# Run again at will: the role gets a new password, schema and content are only added to.
set -euo pipefail

DB=obrotro-confdb
ROLE=obrotro-confdb
CONF=/etc/xdl/ctx-jproxy.conf
SQLDIR="$(cd "$(dirname "$0")/../014_ObrotroFenvavel/src/BrokerAgent/Pal/Registry" && pwd)"

if [ "$(id -u)" -ne 0 ]; then
    echo "setup-db.sh: run as root" >&2
    exit 1
fi

pg() { runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"; }

if ! pg -d postgres -c 'SELECT 1' >/dev/null; then
    echo "setup-db.sh: PostgreSQL is not running (start it first, e.g. pg_ctlcluster 15 main start)" >&2
    exit 1
fi

PASSWORD="$(head -c 24 /dev/urandom | od -An -tx1 | tr -d ' \n')"

pg -d postgres -v role="$ROLE" -v db="$DB" -v pw="$PASSWORD" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'role')
 WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'role') \gexec
ALTER ROLE :"role" LOGIN PASSWORD :'pw';
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'role')
 WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'db') \gexec
SQL

# Tables are created as the role, so that it owns them.
{ echo "SET client_min_messages TO warning; SET ROLE \"$ROLE\";"; cat "$SQLDIR/schema.sql" "$SQLDIR/content.sql"; } | pg -d "$DB"

# For the stand-in setup, not the agent's first content: Wake-on-LAN (016 WakeOnLanServer, SZ value
# WakeOnLanEndPoint) sends to this machine's discard port instead of broadcasting to 255.255.255.255:9.
pg -d "$DB" -v endpoint=127.0.0.1:9 <<'SQL'
INSERT INTO "Value" ("Name", "ValueSZ", "KeyID")
SELECT 'WakeOnLanEndPoint', :'endpoint', "ID" FROM "Key" WHERE LOWER("Path") = LOWER('HKLM\Software\Obrotro\VirtualDesktopAgent\')
ON CONFLICT ("KeyID", LOWER("Name")) DO UPDATE SET "ValueDWORD" = NULL, "ValueSZ" = EXCLUDED."ValueSZ";
SQL

mkdir -p "$(dirname "$CONF")"
touch "$CONF"
chmod 600 "$CONF"
grep -v -e '^[[:space:]]*ConfigDbUser' -e '^[[:space:]]*ConfigDbPasswd' "$CONF" > "$CONF.new" || true
printf 'ConfigDbUser=%s\nConfigDbPasswd=%s\n' "$ROLE" "$PASSWORD" >> "$CONF.new"
chmod 600 "$CONF.new"
mv "$CONF.new" "$CONF"

echo "setup-db.sh: database $DB ready, credentials in $CONF"
