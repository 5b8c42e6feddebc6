#!/bin/bash
# Stand-in for the VDA's enumapps script (010 DirectorPluginSyncImp.EnumerateTasks): the applications of a
# session, one "PID WindowHandle Title" line each. With an X display and wmctrl: the session's windows.
# Without a window system: the session's top-level processes (parent outside the session), handle = PID.
set -u
. "$(dirname "$0")/session-common.sh"
[ $# -ge 1 ] || { echo "usage: $0 <sessionId>" >&2; exit 1; }
display="$(session_display "$1")"
if [ -n "$display" ] && command -v wmctrl >/dev/null; then
    DISPLAY="$display" wmctrl -lp | while read -r hwnd desk pid host title; do
        in_session "$1" "$pid" && echo "$pid $((hwnd)) $title"
    done
    exit 0
fi
for pid in $(session_pids "$1"); do
    ppid=$(awk '{print $4}' "/proc/$pid/stat" 2>/dev/null) || continue
    in_session "$1" "$ppid" && continue
    echo "$pid $pid $(tr '\0' ' ' < "/proc/$pid/cmdline" 2>/dev/null | sed 's/ *$//')"
done
