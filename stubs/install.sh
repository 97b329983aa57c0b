#!/usr/bin/env bash
# Installs what TalvoVex, its stand-ins and its tests need on Debian (run as root): Mono, Xvfb,
# CUPS with a PDF printer, and the QR bridge stand-in's npm package. Skips what is already there.
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for p in mono-complete xvfb xdotool imagemagick cups printer-driver-cups-pdf openssl curl gcc x11-utils procps; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
# No sound card here: ALSA's default device is the null device, so the countdown beep returns at once.
[ -e /etc/asound.conf ] || printf 'pcm.!default { type null }\n' > /etc/asound.conf
command -v node >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq nodejs npm >/dev/null; }
[ -d stubs/qr-bridge/node_modules/qrcode ] || (cd stubs/qr-bridge && npm ci --silent --no-audit --no-fund)
