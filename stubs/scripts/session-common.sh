# Shared by the session scripts below (sourced). A session is a login session of this machine: its
# processes are those whose /proc/<pid>/sessionid (the kernel's login session id, as logind numbers
# sessions) equals the session id the agent passes.
session_pids() {
    local sid="$1" f pid
    for f in /proc/[0-9]*/sessionid; do
        pid="${f#/proc/}"; pid="${pid%/sessionid}"
        [ "$(cat "$f" 2>/dev/null)" = "$sid" ] && echo "$pid"
    done
}
in_session() { [ "$(cat "/proc/$2/sessionid" 2>/dev/null)" = "$1" ]; }
# The X display of a session, from its processes' environment (empty without X).
session_display() {
    local pid
    for pid in $(session_pids "$1"); do
        tr '\0' '\n' < "/proc/$pid/environ" 2>/dev/null | sed -n 's/^DISPLAY=//p' | head -1 | grep . && return
    done
}
