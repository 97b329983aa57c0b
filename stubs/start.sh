#!/usr/bin/env bash
# Starts TalvoVex's stand-ins (each once; already running ones are kept) and, when sourced, exports
# what the program and the tests need: DISPLAY (Xvfb when there is none) and TALVOVEX_QR_TOKEN_FILE. Stand-ins: stubs/license (licence service, always
# refuses), stubs/dcc (digiCamControl pipe), stubs/qr-bridge (Cloud QR bridge),
# CUPS with a PDF printer as default. Logs go to $TALVOVEX_STUBS (/tmp/talvovex-stubs).
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export TALVOVEX_STUBS="${TALVOVEX_STUBS:-/tmp/talvovex-stubs}"
mkdir -p "$TALVOVEX_STUBS"
export TALVOVEX_QR_TOKEN_FILE="$TALVOVEX_STUBS/qr-token"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  xdpyinfo -display :77 >/dev/null 2>&1 || { setsid nohup Xvfb :77 -screen 0 1400x950x24 >"$TALVOVEX_STUBS/xvfb.log" 2>&1 < /dev/null & sleep 1; }
fi
"$root/stubs/license/start.sh" "$TALVOVEX_STUBS/license" >/dev/null
if ! curl -s -o /dev/null --max-time 2 http://127.0.0.1:43188/status; then
  [ -s "$TALVOVEX_QR_TOKEN_FILE" ] || head -c 18 /dev/urandom | base64 | tr '+/' '-_' > "$TALVOVEX_QR_TOKEN_FILE"
  QR_BRIDGE_TOKEN="$(cat "$TALVOVEX_QR_TOKEN_FILE")" QR_BRIDGE_DIR="$TALVOVEX_STUBS/qr-uploads" \
    setsid nohup node "$root/stubs/qr-bridge/server.js" >"$TALVOVEX_STUBS/qr-bridge.log" 2>&1 < /dev/null &
fi
if ! pgrep -f dcc-stub.exe >/dev/null; then
  dotnet build -nologo -v q "$root/stubs/dcc/DccStub.csproj" -o "$root/stubs/dcc/bin" >/dev/null
  setsid nohup mono "$root/stubs/dcc/bin/dcc-stub.exe" >"$TALVOVEX_STUBS/dcc.log" 2>&1 < /dev/null &
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  setsid nohup /usr/sbin/cupsd -f >"$TALVOVEX_STUBS/cupsd.log" 2>&1 < /dev/null &
  for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -d 2>/dev/null | grep -q ": PDF"; then
  lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null && lpadmin -d PDF
fi
for _ in $(seq 1 50); do curl -s -o /dev/null http://127.0.0.1:43188/status && [ -S "${TMPDIR:-/tmp}/CoreFxPipe_DCCPipe" ] && break; sleep 0.2; done
echo "QR bridge token: $(cat "$TALVOVEX_QR_TOKEN_FILE")"
