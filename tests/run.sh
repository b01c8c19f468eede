#!/usr/bin/env bash
# Builds everything (the C stand-ins too), then runs all tests inside the network namespace vsic,
# which it makes when it is missing: the web service listens on the first non-loopback address.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build vSIC.slnx
if ! ip netns list | grep -qw vsic; then
    ip netns add vsic
    ip link add vsic0 type veth peer name vsic1
    ip link set vsic1 netns vsic
    ip addr add 10.89.0.1/24 dev vsic0
    ip link set vsic0 up
    ip netns exec vsic ip addr add 10.89.0.2/24 dev vsic1
    ip netns exec vsic ip link set vsic1 up
    ip netns exec vsic ip link set lo up
fi
ip netns exec vsic dotnet test vSIC.slnx --no-build
