#!/usr/bin/env bash
# Starts the program on the stand-ins in stubs/ (needs a DISPLAY: xvfb-run -a ./start.sh).
# It runs in a network namespace of its own, so its probes and scans reach only 127.0.0.0/8.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
if [ -z "${PTB_NETNS:-}" ]; then
  dotnet build "$ROOT/src/PrinterToolbox.csproj" -nologo -v q
  exec unshare -n env PTB_NETNS=1 "$0" "$@"
fi
ip link set lo up
. "$ROOT/stubs/env.sh"
start_site
cd "$PTB_HOST"
mono "$ROOT/src/bin/Debug/net48/PrinterToolbox.exe" "$@"
