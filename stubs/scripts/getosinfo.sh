#!/bin/bash
# Stand-in for the VDA's /var/xdl/getosinfo.sh (called by 001 AgentSupportMethods.OSType/OSVersion and
# 014 PubAppUtils.IsRHEL8orAbove): reports this machine's distribution from /etc/os-release.
#   -d  distribution name, e.g. "Debian GNU/Linux"
#   -r  name and version, e.g. "Debian GNU/Linux 12" (the version is the last word)
set -u
[ -r /etc/os-release ] && . /etc/os-release
case "${1:-}" in
    -d) echo "${NAME:-$(uname -s)}" ;;
    -r) echo "${NAME:-$(uname -s)} ${VERSION_ID:-$(uname -r)}" ;;
    *)  echo "usage: $0 -d|-r" >&2; exit 1 ;;
esac
