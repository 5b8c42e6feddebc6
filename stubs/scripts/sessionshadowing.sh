#!/bin/bash
# Stand-in for the VDA's sessionshadowing script (010 DirectorPluginSyncImp.GetRAConnectionString):
#   --popupquery <sessionId> <reqType>   the session user's consent: exit 2 allow, 3 deny. No dialog can be
#       shown here; the answer is read from /var/xdl/stand-in/shadowing/<sessionId> ("allow" or "deny"),
#       else $SHADOW_CONSENT (default allow).
#   --startserver <sessionId> <port> <password> <passwordFile> <useSSL>   starts a VNC server for the
#       session on <port> (x11vnc on the session's display; without X, a plain listener holding the port)
#       and prints "VNCPID:<pid>".
#   --stopserver <pid>                   stops a server started above (also --killserver).
set -u
. "$(dirname "$0")/session-common.sh"
case "${1:-}" in
    --popupquery)
        answer=$(cat "/var/xdl/stand-in/shadowing/${2:-}" 2>/dev/null || echo "${SHADOW_CONSENT:-allow}")
        [ "$answer" = allow ] && exit 2 || exit 3
        ;;
    --startserver)
        [ $# -ge 6 ] || exit 1
        sid="$2" port="$3" password="$4" pwfile="$5" ssl="$6"
        (umask 077; printf '%s\n' "$password" > "$pwfile") || exit 1
        display="$(session_display "$sid")"
        if [ -n "$display" ] && command -v x11vnc >/dev/null; then
            opts=(-display "$display" -rfbport "$port" -passwdfile "$pwfile" -forever -shared -quiet)
            [ "$ssl" = True ] && opts+=(-ssl TMP)
            setsid x11vnc "${opts[@]}" >/dev/null 2>&1 < /dev/null &
        elif command -v nc >/dev/null; then
            setsid nc -lk -p "$port" >/dev/null 2>&1 < /dev/null &
        else
            exit 1
        fi
        pid=$!
        sleep 0.5
        kill -0 "$pid" 2>/dev/null || exit 1
        echo "VNCPID:$pid"
        ;;
    --killserver|--stopserver)
        [ -n "${2:-}" ] && kill -TERM "$2" 2>/dev/null
        ;;
    *)
        echo "usage: $0 --popupquery|--startserver|--killserver ..." >&2; exit 1 ;;
esac
