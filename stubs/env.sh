# Sourced by stubs/start.sh and tests/run: puts the stand-ins in place for one run.
# - stubs/bin first on PATH: netsh.exe, ipconfig.exe and nvcplui.exe are started by name.
# - the kernel32 stand-in, built with gcc into $STUB_RUN and mapped for Mono through MONO_CONFIG.
# - the public probe of NetworkDiagnostics pointed at this machine.
# - display: the command prefix that gives the program a display, xvfb-run when none is set.
# - netns_up / netns_down NAME: a network namespace whose default gateway is the host end of a
#   veth pair (our own test host), with a resolv.conf naming 127.0.0.1, so that whatever runs
#   inside pings and resolves only on this machine.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
STUB_RUN=$(mktemp -d)
gcc -shared -fPIC -O2 -o "$STUB_RUN/libkernel32.so" "$STUBS/kernel32/kernel32.c"
grep -q '<dllmap dll="i:kernel32.dll">' /etc/mono/config
sed "s#<dllmap dll=\"i:kernel32.dll\">#&<dllentry dll=\"$STUB_RUN/libkernel32.so\" name=\"GlobalMemoryStatusEx\" target=\"GlobalMemoryStatusEx\"/>#" \
    /etc/mono/config > "$STUB_RUN/mono-config"
export MONO_CONFIG="$STUB_RUN/mono-config"
export PATH="$STUBS/bin:$PATH"
export WARZONE_PUBLIC_PROBE=127.0.0.1
# -noreset: Mono connects to the display twice, and Xvfb's reset after the first disconnect could
# drop the second connection.
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a -s "-screen 0 1280x1024x24 -noreset")
# One subnet a run, so that two runs side by side do not share a route.
NETNS_GATEWAY=10.213.$(($$ % 250 + 1)).1

netns_up() {
    ip netns add "$1"
    ip link add "$1-o" type veth peer name "$1-i"
    ip link set "$1-i" netns "$1"
    ip addr add "$NETNS_GATEWAY/24" dev "$1-o"
    ip link set "$1-o" up
    ip netns exec "$1" ip link set lo up
    ip netns exec "$1" ip addr add "${NETNS_GATEWAY%.1}.2/24" dev "$1-i"
    ip netns exec "$1" ip link set "$1-i" up
    ip netns exec "$1" ip route add default via "$NETNS_GATEWAY"
    mkdir -p "/etc/netns/$1"
    echo "nameserver 127.0.0.1" > "/etc/netns/$1/resolv.conf"
}

netns_down() {
    ip netns del "$1" 2> /dev/null || true
    ip link del "$1-o" 2> /dev/null || true
    rm -rf "/etc/netns/$1" "$STUB_RUN"
}
