#!/usr/bin/env bash
# Starts the stand-in for https://updates.example (the program's update, forms and licence server,
# see serveur.py) on this machine: a self-signed certificate for updates.example trusted by Mono,
# the name mapped to 127.0.0.1 in /etc/hosts, the server in the background on 127.0.0.1:443.
# Usage: stubs/start.sh [VERSION]   announces VERSION (default 1.0.0, the program's own version);
#        stubs/start.sh stop        stops it.
# Starting it again replaces the running one. Needs root (port 443, /etc/hosts, Mono's machine
# store); sudo is used when not root.
set -euo pipefail
ici="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run="${TMPDIR:-/tmp}/declarationdgi-stub"
sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
mkdir -p "$run"

# Stop the previous one, if any, and wait until the port is free.
if [ -f "$run/pid" ]; then
    pid="$(cat "$run/pid")"
    if grep -qs serveur.py "/proc/$pid/cmdline"; then $sudo kill "$pid" || true; fi
    for _ in $(seq 50); do [ -e "/proc/$pid" ] || break; sleep 0.1; done
    rm -f "$run/pid"
fi
[ "${1:-}" = "stop" ] && exit 0
version="${1:-1.0.0}"

# Certificate, made once, trusted in Mono's machine store: the program and the tests may run with
# HOME elsewhere, where a user store would not be found. cert-sync makes the store hold exactly
# the list it is given, so the list is the system's authorities plus this certificate.
if [ ! -f "$run/updates.example.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=updates.example" \
        -addext "subjectAltName=DNS:updates.example" \
        -keyout "$run/updates.example.key" -out "$run/updates.example.crt" 2>/dev/null
    # A former certificate for this name shares its file in the store: it is removed first.
    $sudo cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
cat /etc/ssl/certs/ca-certificates.crt "$run/updates.example.crt" >"$run/confiance.crt"
$sudo cert-sync --quiet "$run/confiance.crt"

grep -qE '^[[:space:]]*127\.0\.0\.1[[:space:]].*\bupdates\.example\b' /etc/hosts ||
    echo "127.0.0.1 updates.example" | $sudo tee -a /etc/hosts >/dev/null

: >"$run/log"
$sudo setsid python3 "$ici/serveur.py" "$version" "$run/updates.example.crt" "$run/updates.example.key" \
    </dev/null >>"$run/log" 2>&1 &
echo $! >"$run/pid"

# Ready once it says it listens (serveur.py prints that after binding the port).
for _ in $(seq 50); do
    if grep -q "stand-in" "$run/log"; then
        echo "updates.example stand-in: version $version (pid $(cat "$run/pid"), log $run/log)"
        exit 0
    fi
    [ -e "/proc/$(cat "$run/pid")" ] || break
    sleep 0.1
done
echo "updates.example stand-in did not start, see $run/log:" >&2
cat "$run/log" >&2
exit 1
