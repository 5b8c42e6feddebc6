#!/bin/bash
# Stand-in for the VDA's enumtasks script (010 DirectorPluginSyncImp.EnumerateProcesses): the processes of a
# session, one "PID SessionID User MemoryKB CPU Name" line each (MemoryKB: private resident memory, RssAnon;
# CPU: ps's %cpu with one decimal).
set -u
. "$(dirname "$0")/session-common.sh"
[ $# -ge 1 ] || { echo "usage: $0 <sessionId>" >&2; exit 1; }
for pid in $(session_pids "$1"); do
    line=$(ps -o user=,pcpu=,comm= -p "$pid") || continue
    mem=$(awk '/^RssAnon:/ {print $2}' "/proc/$pid/status" 2>/dev/null)
    read -r user cpu name <<<"$line"
    echo "$pid $1 $user ${mem:-0} $cpu $name"
done
