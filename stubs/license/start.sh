#!/usr/bin/env bash
# Stand-in for the TalvoVex licence/activation service, which ALWAYS REFUSES (never active, never
# issues or accepts a key); used because the real service can't be had here.
# Usage: start.sh [dir]   (dir: $1, else $LICENSE_STUB_DIR, else /tmp/talvovex-license)
# Makes a self-signed localhost certificate once, makes Mono trust it for this user ($HOME),
# starts server.js in the background and prints its pid. Does nothing if the server already answers.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${1:-${LICENSE_STUB_DIR:-/tmp/talvovex-license}}"
port="${LICENSE_STUB_PORT:-43190}"
url="https://localhost:$port/v1/activation"
mkdir -p "$dir"
if [ ! -s "$dir/cert.pem" ] || [ ! -s "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$dir/key.pem" -out "$dir/cert.pem" \
    -subj "/O=TalvoVex licence stand-in/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
fi
answers() { curl -s -o /dev/null --max-time 2 --cacert "$dir/cert.pem" -X POST -d '{}' "$url"; }
if ! answers && curl -sk -o /dev/null --max-time 2 "$url"; then echo "port $port is served with another certificate (another LICENSE_STUB_DIR?); stop that first" >&2; exit 1; fi
# cert-sync --user writes into ~/.config/.mono (so each user/HOME needs this once) and makes the
# user store exactly the given bundle, so other user-trusted certs are passed along, minus older
# stand-in certs (same subject hash: Mono's BTLS store keeps one file per hash, so those are removed
# first, or cert-sync would write ours over the old file and then delete it as stale).
hash="$(openssl x509 -in "$dir/cert.pem" -noout -subject_hash)"; store="$HOME/.config/.mono"
trusted() { local f; for f in "$store/new-certs/Trust/$hash".*; do
  [ -f "$f" ] && head -n "$(wc -l < "$dir/cert.pem")" "$f" | cmp -s - "$dir/cert.pem" && return 0; done; return 1; }
if ! trusted; then
  for f in "$store"/new-certs/Trust/* "$store"/certs/Trust/*.cer; do
    [ -f "$f" ] && c="$(openssl x509 -in "$f" 2>/dev/null || openssl x509 -inform DER -in "$f" 2>/dev/null)" || continue
    [ "$(openssl x509 -noout -subject_hash <<<"$c")" = "$hash" ] || printf '%s\n' "$c"
  done > "$dir/user-trust.pem"; rm -f "$store/new-certs/Trust/$hash".*; cat "$dir/cert.pem" >> "$dir/user-trust.pem"
  cert-sync --quiet --user "$dir/user-trust.pem" >/dev/null && trusted || { echo "cert-sync failed" >&2; exit 1; }
fi
if answers; then cat "$dir/server.pid" 2>/dev/null || echo "already answering on port $port"; exit 0; fi
LICENSE_STUB_PORT="$port" setsid nohup node "$here/server.js" "$dir/key.pem" "$dir/cert.pem" >>"$dir/server.log" 2>&1 < /dev/null &
pid=$!; echo "$pid" > "$dir/server.pid"
for _ in $(seq 1 50); do answers && { echo "$pid"; exit 0; }; kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
echo "licence stand-in did not answer on port $port; see $dir/server.log" >&2; exit 1
