#!/usr/bin/env bash
# Builds slacmdr, the stubs and the tests, then runs the tests inside a private network namespace
# that has loopback alone, so the stand-in's port 80 and mDNS multicast never reach a real network.
# Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
NS=slacmdr-test
dotnet build tests/slacmdr.Tests
if ! ip netns list | grep -qw "$NS"; then
    ip netns add "$NS"
fi
ip netns exec "$NS" ip link set lo up
ip netns exec "$NS" ip link set lo multicast on
ip netns exec "$NS" ip route replace 224.0.0.0/4 dev lo
ip netns exec "$NS" dotnet test tests/slacmdr.Tests --no-build "$@"
