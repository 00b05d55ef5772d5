#!/usr/bin/env bash
# Builds, then runs the tests inside the network namespace "thc", so that the library's
# broadcasts stay on its loopback; "bash test.sh example" runs the example there instead,
# against two stand-in devices (stubs/THCDevice). Needs root (ip netns).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/ZennoRix.THC.Tests.csproj
dotnet build example/Example.csproj

if ! ip netns list | grep -qw thc; then
    ip netns add thc
    ip netns exec thc ip link set lo up
    ip netns exec thc ip route add default dev lo
fi
mkdir -p /etc/netns/thc
echo "127.0.0.1 localhost $(hostname)" > /etc/netns/thc/hosts

if [ "${1:-}" = example ]; then
    device="mono stubs/THCDevice/bin/Debug/net48/THCDevice.exe"
    ip netns exec thc bash -c "$device --ip 127.0.0.2 --serial 1A2B3C4D & $device --ip 127.0.0.3 --serial 0000BEEF --version 2.5 &
        trap 'kill \$(jobs -p)' EXIT; sleep 1; mono example/bin/Debug/net48/Example.exe"
else
    ip netns exec thc dotnet test tests/ZennoRix.THC.Tests.csproj --no-build
fi
