#!/usr/bin/env bash
# Builds both libraries and runs the tests under Mono: ./test.sh
set -euo pipefail
cd "$(dirname "$0")"

missing=()
for tool in mono:mono-complete xvfb-run:xvfb xauth:xauth make:make gcc:gcc ip:iproute2; do
    command -v "${tool%%:*}" >/dev/null || missing+=("${tool#*:}")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

# The stand-ins (stubs/) for kernel32 and the adapter, found by Mono through LD_LIBRARY_PATH.
make -C stubs
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

dotnet build Pelroria.slnx

# The network tests talk to the module stand-in inside network namespaces only.
. stubs/wifi-network.sh
wifi_network_up
ip netns exec "$WIFI_HOST_NS" xvfb-run -a dotnet test --no-build Pelroria.slnx
