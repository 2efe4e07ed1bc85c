#!/bin/sh
# Restores and builds, then runs the tests in a new network namespace that has only loopback, so
# nothing a started node sends can leave this machine. Needs root for unshare.
set -e
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests
unshare -n sh -c 'ip link set lo up && dotnet test tests --no-build'
