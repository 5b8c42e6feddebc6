#!/bin/bash
# setup-hosts.sh: builds the stand-ins of stubs/ for the agent's hosts and installs them where the agent
# looks (run as root). The database is set up by stubs/setup-db.sh. See stubs/README.md.
#   /opt/Obrotro/VDA/lib64/libisacs.so, libctxuserops.so   native stand-ins (stubs/native, built with gcc)
#   /var/xdl/*.sh, /var/xdl/mcs/ad_join.sh                  scripts (stubs/scripts; ScriptPath is /var/xdl)
#   /opt/Obrotro/stand-in/ + /usr/local/bin/obrotro-standin the controller and local-server stand-in
#   /var/xdl/stand-in/                                      its state: directory.ldif, apps/, icons/, ...
# With --start it also starts "obrotro-standin serve-all" in the background (log and pid in
# /var/xdl/stand-in/), replacing one that an earlier --start left running.
set -euo pipefail

ROOT="$(cd "$(dirname "$0")/.." && pwd)"
LIB=/opt/Obrotro/VDA/lib64
XDL=/var/xdl
STATE=$XDL/stand-in
APP=/opt/Obrotro/stand-in

if [ "$(id -u)" -ne 0 ]; then
    echo "setup-hosts.sh: run as root" >&2
    exit 1
fi

# What the stand-ins and the programs the agent runs need: gcc/libc headers and libpq (libisacs.so writes the
# registry store) to build, the shadow tools
# (useradd...), ps, nc for the shadowing listener, ImageMagick's convert and icotool for the agent's
# shortcut icons, hostname.
need=()
for pkg in gcc libc6-dev libpq-dev passwd procps netcat-openbsd imagemagick icoutils hostname; do
    dpkg-query -W -f='${Status}' "$pkg" 2>/dev/null | grep -q "install ok installed" || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
command -v dotnet >/dev/null || { echo "setup-hosts.sh: dotnet SDK not found" >&2; exit 1; }

# Native libraries.
bash "$ROOT/stubs/native/build.sh" "$LIB"

# Scripts.
install -d "$XDL" "$XDL/mcs" "$XDL/vda"
install -m 755 "$ROOT"/stubs/scripts/*.sh "$XDL/"
install -m 755 "$ROOT/stubs/scripts/mcs/ad_join.sh" "$XDL/mcs/"
install -d -m 700 "$XDL/mcs/keys"

# The controller / local-server stand-in.
OBROTRO_OUT="${OBROTRO_OUT:-/tmp/obrotro-setup-hosts}" dotnet publish "$ROOT/stubs/ControllerStandIn/ControllerStandIn.csproj" \
    -c Release -o "$APP" --nologo -v quiet
cat > /usr/local/bin/obrotro-standin <<EOF
#!/bin/sh
exec dotnet "$APP/ControllerStandIn.dll" "\$@"
EOF
chmod 755 /usr/local/bin/obrotro-standin

# State: a directory with this machine's computer account and the launched user alice, for the LDAP stand-in.
install -d "$STATE" "$STATE/apps" "$STATE/icons" "$STATE/events" "$STATE/keys" "$STATE/shadowing"
install -d -m 700 "$STATE/tickets"
fqdn="$(hostname -f 2>/dev/null || hostname)"
short="$(hostname -s | tr '[:lower:]' '[:upper:]')"
domain="${fqdn#*.}"; [ "$domain" = "$fqdn" ] && domain=local
dc="DC=${domain//./,DC=}"
id="$(cat /etc/machine-id 2>/dev/null || echo 0000000000000000000000000000000)"
sid="S-1-5-21-$((16#${id:0:7}))-$((16#${id:7:7}))-$((16#${id:14:7}))"
if [ ! -f "$STATE/directory.ldif" ]; then
    cat > "$STATE/directory.ldif" <<EOF
# Directory for the LDAP stand-in (obrotro-standin ldap): entries separated by blank lines.
dn: CN=$short,CN=Computers,$dc
objectClass: computer
dNSHostName: $fqdn
sAMAccountName: $short\$
objectSid: $sid-1104
servicePrincipalName: HOST/$fqdn
servicePrincipalName: HOST/$short

dn: CN=Administrator,CN=Users,$dc
objectClass: user
sAMAccountName: Administrator
objectSid: $sid-500
netBiosName: $(echo "${domain%%.*}" | tr '[:lower:]' '[:upper:]')
EOF
fi
# alice, also added to a directory written before her: her netBiosName in the form that LaunchManager parses
# into alice@<domain> for a password launch without user and domain (DC= parts, then samAccountName=).
grep -q '^sAMAccountName: alice$' "$STATE/directory.ldif" || cat >> "$STATE/directory.ldif" <<EOF

dn: CN=alice,CN=Users,$dc
objectClass: user
sAMAccountName: alice
objectSid: $sid-1105
netBiosName: $dc,samAccountName=alice
EOF

if [ "${1:-}" = "--start" ]; then
    if [ -f "$STATE/serve-all.pid" ] && kill -0 "$(cat "$STATE/serve-all.pid")" 2>/dev/null; then
        kill "$(cat "$STATE/serve-all.pid")"
        sleep 1
    fi
    setsid /usr/local/bin/obrotro-standin serve-all --log "$STATE/controller.log" > "$STATE/serve-all.out" 2>&1 < /dev/null &
    echo $! > "$STATE/serve-all.pid"
    for _ in $(seq 50); do [ -S "$XDL/.cbpcontroller" ] && [ -S "$XDL/.ctxetserver" ] && break; sleep 0.2; done
    echo "stand-ins started (pid $(cat "$STATE/serve-all.pid"), log $STATE/controller.log)"
fi
echo "setup-hosts.sh: done"
