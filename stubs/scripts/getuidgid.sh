#!/bin/bash
# Stand-in for the VDA's /var/xdl/getuidgid.sh (called by 014 LocalMappedAccount): looks the user up in
# this machine's account databases (getent: /etc/passwd, and the directory if NSS has one) and prints
#   uid:<n> / gid:<n> / homedir:<path> / shell:<path>
# Exits 1 with no output when the user is unknown.
set -u
[ $# -eq 1 ] || { echo "usage: $0 <user>" >&2; exit 1; }
entry="$(getent passwd "$1")" || exit 1
IFS=: read -r _ _ uid gid _ home shell <<<"$entry"
printf 'uid:%s\ngid:%s\nhomedir:%s\nshell:%s\n' "$uid" "$gid" "$home" "$shell"
