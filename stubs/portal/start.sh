#!/usr/bin/env bash
# Starts the portal stand-in (portal.py) on 127.0.0.1:PORT with the given invitation codes, and
# makes Mono trust its throwaway certificate through the user's store (cert-sync --user).
# Usage: start.sh PORT CODE [CODE ...]. It stays in the foreground, printing one line per call,
# and prints "PORTAL listo" once the certificate is trusted.
set -euo pipefail
port=$1
shift
args=()
for code in "$@"; do args+=(--code "$code"); done
dir=$(mktemp -d)
python3 "$(dirname "$0")/portal.py" --port "$port" --cert-out "$dir/portal.pem" "${args[@]}" &
pid=$!
trap 'kill $pid 2>/dev/null; rm -rf "$dir"' EXIT INT TERM
for _ in $(seq 300); do [ -s "$dir/portal.pem" ] && break; sleep 0.1; done
# cert-sync drops a stored certificate whose file name (the subject hash) the new one shares, so a
# previous start's certificate for the same host is removed first.
rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -subject_hash -noout -in "$dir/portal.pem")".*
cert-sync --user "$dir/portal.pem" > /dev/null
echo "PORTAL listo"
wait $pid
