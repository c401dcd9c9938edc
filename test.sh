#!/usr/bin/env bash
# Builds everything, starts the web service stand-in, runs all tests under Xvfb, stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
export XDG_CONFIG_HOME="$(mktemp -d)"
dotnet build CytaNor.sln -v q -nologo
PORTAL_PID=
start_portal
trap '[ -n "$PORTAL_PID" ] && kill $PORTAL_PID' EXIT
xvfb-run -a dotnet test CytaNor.sln --no-build -nologo --logger "console;verbosity=normal"
