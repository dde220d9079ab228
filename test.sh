#!/usr/bin/env bash
# Builds everything, starts the party stand-in, runs the tests under Xvfb and exits with their status.
source "$(dirname "$0")/build.sh"
xvfb-run -a dotnet test tests/DQXApp.Tests
