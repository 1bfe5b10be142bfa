#!/usr/bin/env bash
# Stops the agent (SIGTERM to the pid in mono-service's lock file runs OnStop) and the master stand-in.
root=$(cd "$(dirname "$0")/.." && pwd)
[ -f "$root/run/agent.lock" ] && kill -TERM "$(cat "$root/run/agent.lock")" 2>/dev/null
[ -f "$root/run/master/master.pid" ] && kill "$(cat "$root/run/master/master.pid")" 2>/dev/null
sleep 2
rm -f "$root/run/agent.lock" "$root/run/master/master.pid"
