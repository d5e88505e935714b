#!/usr/bin/env bash
# Starts the program with its stand-ins: builds it, starts the portal stand-in with one invitation
# code (printed below), maps the kernel32 stand-in, puts stubs/bin first on PATH, and runs the
# stand-in and the program inside a network namespace of their own, so the network diagnosis
# pings only this machine's own hosts. The program runs under Mono from stubs/, where the GPU
# stand-in (System32/nvidia-smi.exe) is found, and under xvfb-run when no display is set.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -c Release -nologo -v q
source "$root/stubs/env.sh"
ns=wzs$$
port=18443
code=$(python3 -c "import secrets; print(secrets.token_hex(4).upper())")
trap 'kill $(jobs -p) 2> /dev/null; netns_down $ns' EXIT
netns_up $ns
ip netns exec $ns "$root/stubs/portal/start.sh" $port "$code" > "$STUB_RUN/portal.log" 2>&1 &
for _ in $(seq 300); do grep -q "PORTAL listo" "$STUB_RUN/portal.log" && break; sleep 0.1; done
tail -f "$STUB_RUN/portal.log" &
echo "Código de invitación para esta prueba: $code"
export http_proxy=http://127.0.0.1:$port
cd "$root/stubs"
ip netns exec $ns "${display[@]}" mono "$root/src/bin/Release/net48/WarzoneSupport.exe"
