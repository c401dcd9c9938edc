#!/usr/bin/env bash
# Builds the program and the stand-ins, starts the web service stand-in, then starts the program.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build CytaNor.sln -v q -nologo
start_portal
mono src/bin/Debug/net48/CytaNor.exe "$@"
