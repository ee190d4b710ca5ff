#!/usr/bin/env bash
# Starts the WiFi example against the module stand-in inside the namespaces of
# stubs/wifi-network.sh, under Xvfb when there is no display. Closing the window stops the stand-in
# and removes the namespaces. Usage: examples/WiFiModuleExample/run.sh [OEMID]
set -euo pipefail
cd "$(dirname "$0")/../.."
make -C stubs
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet build examples/WiFiModuleExample

. stubs/wifi-network.sh
wifi_network_up
# The module that answers only its own address is found as a favourite.
favorites=stubs/build/favorites.ini
printf '[Favorites]\nIpAddresses=%s\n' "$(awk -F, '$6 == "own" { print $2 }' <<< "$WIFI_MODULES" | paste -sd,)" > "$favorites"

example=(mono examples/WiFiModuleExample/bin/Debug/net48/WiFiModuleExample.exe "${1:-4660}" "$favorites")
if [ -n "${DISPLAY:-}" ]; then
    ip netns exec "$WIFI_HOST_NS" "${example[@]}"
else
    ip netns exec "$WIFI_HOST_NS" xvfb-run -a "${example[@]}"
fi
