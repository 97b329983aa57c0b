#!/usr/bin/env bash
# Starts TalvoVex with its stand-ins: ./run.sh [--data-dir PATH]
set -euo pipefail
cd "$(dirname "$0")"
stubs/install.sh
dotnet build -nologo -v q TalvoVex.csproj >/dev/null
source stubs/start.sh
exec mono bin/Debug/net48/TalvoVex.exe "$@"
