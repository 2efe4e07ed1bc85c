#!/bin/sh
# Restores and builds, then runs the tests in a new network namespace that has only loopback, so
# nothing a started node sends can leave this machine. Needs root for unshare. Loopback there also
# takes two private addresses, which discovery, unlike 127.0.0.1, takes for a network's.
set -e
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests
# The stand-ins for the maker's native libraries go beside the tests, where DllImport finds lib<name>.so.
for name in velsaren_airplay muplex_airplay; do
    cc -shared -fPIC -pthread -o tests/bin/Debug/net10.0-windows10.0.19041.0/lib$name.so stubs/$name.c
done
unshare -n sh -c 'ip link set lo up && ip addr add 10.77.0.1/32 dev lo && ip addr add 10.77.0.2/32 dev lo &&
  dotnet test tests --no-build'
