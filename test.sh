#!/usr/bin/env bash
# Builds, then runs the tests inside the network namespace "thc", so that the library's
# broadcasts stay on its loopback. Needs root (ip netns).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/ZennoRix.THC.Tests.csproj

if ! ip netns list | grep -qw thc; then
    ip netns add thc
    ip netns exec thc ip link set lo up
    ip netns exec thc ip route add default dev lo
fi
mkdir -p /etc/netns/thc
echo "127.0.0.1 localhost $(hostname)" > /etc/netns/thc/hosts

ip netns exec thc dotnet test tests/ZennoRix.THC.Tests.csproj --no-build
