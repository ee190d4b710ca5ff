# Stand-in network for the WiFi module tests and example, sourced by test.sh and
# examples/WiFiModuleExample/run.sh. wifi_network_up makes two network namespaces joined by a veth
# pair on a private /24 that exists only there, and starts the module stand-in
# (stubs/build/wifi-module) in one of them; run the code with "ip netns exec $WIFI_HOST_NS ...".
# On exit, also on failure, it stops the stand-in by its pid and removes the namespaces and the hosts
# file. No test traffic leaves the namespaces.

WIFI_HOST_NS=pelroria-host
WIFI_MODULE_NS=pelroria-modules
WIFI_HOST_ADDRESS=10.213.77.1
# TYPE,ADDRESS,MAC,OEMID,NAME[,FLAG]: "own" answers only its own address; "outside" is outside the
# host's subnet (on the same link).
export WIFI_MODULES="lantronix,10.213.77.11,00-20-4A-77-00-11,4660,YARD-LANTRONIX-1
lantronix,10.213.77.12,00-20-4A-77-00-12,4661,OTHER-OEM-UNIT
ti,10.213.77.13,00-20-4A-77-00-13,4660,YARD-TI-CC3200
lantronix,10.213.77.14,00-20-4A-77-00-14,4660,FAVORITE-UNIT,own
lantronix,10.213.78.15,00-20-4A-77-00-15,4661,OUTSIDE-UNIT,outside"

wifi_network_down() {
    if [ -n "${WIFI_MODULE_PID:-}" ]; then
        kill "$WIFI_MODULE_PID" 2>/dev/null || true
        wait "$WIFI_MODULE_PID" 2>/dev/null || true
        WIFI_MODULE_PID=
    fi
    ip netns del "$WIFI_HOST_NS" 2>/dev/null || true
    ip netns del "$WIFI_MODULE_NS" 2>/dev/null || true
    rm -rf "/etc/netns/$WIFI_HOST_NS"
}

wifi_network_up() {
    trap wifi_network_down EXIT
    wifi_network_down
    ip netns add "$WIFI_HOST_NS"
    ip netns add "$WIFI_MODULE_NS"
    ip link add pel-host netns "$WIFI_HOST_NS" type veth peer name pel-module netns "$WIFI_MODULE_NS"
    ip -n "$WIFI_HOST_NS" addr add "$WIFI_HOST_ADDRESS/24" dev pel-host
    ip -n "$WIFI_MODULE_NS" addr add "${WIFI_HOST_ADDRESS%.*}.2/24" dev pel-module
    ip -n "$WIFI_HOST_NS" link set lo up
    ip -n "$WIFI_HOST_NS" link set pel-host up
    ip -n "$WIFI_MODULE_NS" link set lo up
    ip -n "$WIFI_MODULE_NS" link set pel-module up
    local module address flag
    for module in $WIFI_MODULES; do
        IFS=, read -r _ address _ _ _ flag <<< "$module"
        ip -n "$WIFI_MODULE_NS" addr add "$address/32" dev pel-module
        if [ "$flag" = outside ]; then
            ip -n "$WIFI_HOST_NS" route add "$address/32" dev pel-host
        fi
    done
    # DeviceFinder searches the adapters whose address the host name resolves to.
    mkdir -p "/etc/netns/$WIFI_HOST_NS"
    printf '127.0.0.1 localhost\n%s %s\n' "$WIFI_HOST_ADDRESS" "$(hostname)" > "/etc/netns/$WIFI_HOST_NS/hosts"
    ip netns exec "$WIFI_MODULE_NS" stubs/build/wifi-module $WIFI_MODULES &
    WIFI_MODULE_PID=$!
    for _ in $(seq 50); do
        ip netns exec "$WIFI_MODULE_NS" ss -Hlun sport = :30718 | grep -q . && return 0
        sleep 0.1
    done
    echo "wifi-module did not start" >&2
    return 1
}
