#!/bin/bash
# Stand-in for the VDA's icon4win script (010 DirectorPluginSyncImp.GetApplicationIcon): writes the icon of
# an application of a session to a temporary PNG file and prints its path (prints nothing when it has none).
# The icon is the one of the .desktop entry whose Exec names the application's program.
set -u
. "$(dirname "$0")/session-common.sh"
[ $# -ge 2 ] || { echo "usage: $0 <sessionId> <windowHandle>" >&2; exit 1; }
pid="$2"
display="$(session_display "$1")"
if [ -n "$display" ] && command -v xprop >/dev/null; then
    pid=$(DISPLAY="$display" xprop -id "$2" _NET_WM_PID 2>/dev/null | awk '{print $NF}')
fi
in_session "$1" "$pid" || exit 0
prog=$(basename "$(readlink "/proc/$pid/exe" 2>/dev/null || cat "/proc/$pid/comm")")
for dir in /usr/local/share/applications /usr/share/applications; do
    desktop=$(grep -l -E "^Exec=(\S*/)?$prog( |$)" "$dir"/*.desktop 2>/dev/null | head -1)
    [ -n "$desktop" ] && break
done
[ -n "${desktop:-}" ] || exit 0
icon=$(sed -n 's/^Icon=//p' "$desktop" | head -1)
[ -n "$icon" ] || exit 0
if [ ! -f "$icon" ]; then
    icon=$(find /usr/share/icons /usr/share/pixmaps -name "$icon.png" -o -name "$icon.svg" -o -name "$icon.xpm" 2>/dev/null | sort -t/ -k6 -rV | head -1)
fi
[ -n "$icon" ] && [ -f "$icon" ] || exit 0
out=$(mktemp /tmp/icon4win.XXXXXX.png)
case "$icon" in
    *.png) cp "$icon" "$out" ;;
    *) command -v convert >/dev/null && convert "$icon" "png:$out" || { rm -f "$out"; exit 0; } ;;
esac
echo "$out"
