#!/usr/bin/env bash
# Builds, starts the party stand-in and starts DQXApp.exe with mono the way a user does: the first start
# installs into the per-user Programs folder and starts the installed copy. Stays until that copy quits.
source "$(dirname "$0")/build.sh"
start='mono bin/Debug/net48/DQXApp.exe "$@"; sleep 2
while pgrep -f "Programs/DQXApp/DQXApp[.]exe" > /dev/null; do sleep 1; done'
if [ -n "${DISPLAY:-}" ]; then bash -c "$start" run "$@"; else xvfb-run -a bash -c "$start" run "$@"; fi
