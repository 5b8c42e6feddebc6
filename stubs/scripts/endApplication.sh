#!/bin/bash
# Stand-in for the VDA's endApplication script (010 DirectorPluginSyncImp.EndApplication): closes one
# application of a session. The handle is an X window id (closed with wmctrl) or, without a window
# system, the PID that enumapps gave (sent SIGTERM). Exit 0 when done, 1 when not in that session or failed.
set -u
. "$(dirname "$0")/session-common.sh"
[ $# -ge 2 ] || { echo "usage: $0 <sessionId> <windowHandle>" >&2; exit 1; }
display="$(session_display "$1")"
if [ -n "$display" ] && command -v wmctrl >/dev/null; then
    pid=$(DISPLAY="$display" wmctrl -lp | while read -r hwnd desk p rest; do [ "$((hwnd))" = "$2" ] && echo "$p"; done)
    [ -n "$pid" ] && in_session "$1" "$pid" || exit 1
    DISPLAY="$display" wmctrl -ic "$(printf '0x%08x' "$2")"
    exit $?
fi
in_session "$1" "$2" || exit 1
kill -TERM "$2"
