#!/usr/bin/env bash
# Installs the prerequisites, builds, starts the stand-ins and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
stubs/install.sh
dotnet build -nologo -v q TalvoVex.csproj >/dev/null
source stubs/start.sh
dotnet test tests/TalvoVex.Tests "$@"
