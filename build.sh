#!/usr/bin/env bash
# Sourced by run.sh and test.sh: builds the app and its stand-ins, starts stubs/OnlineServer on a free
# port of 127.0.0.1 (stopped again when the sourcing script exits) and points the app at it.
cd "$(dirname "${BASH_SOURCE[0]}")" || exit 1
dotnet build DQXApp.csproj -nologo -v q || exit 1
dotnet build stubs/OnlineServer -nologo -v q || exit 1
mkdir -p stubs/winmm/bin && gcc -shared -fPIC -o stubs/winmm/bin/libwinmm.so stubs/winmm/winmm.c || exit 1

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/OnlineServer/bin/Debug/net10.0/OnlineServer.dll --urls "http://127.0.0.1:$port" &
server_pid=$!
trap 'kill $server_pid 2>/dev/null' EXIT
for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done

export DQXAPP_SERVER="http://127.0.0.1:$port/"
export MONO_PATH="$PWD/stubs/System.Speech/bin/Debug/net48${MONO_PATH:+:$MONO_PATH}"
export LD_LIBRARY_PATH="$PWD/stubs/winmm/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
