#!/usr/bin/env bash
# Builds the program, its tests and the stand-ins, then runs the tests under Mono with Xvfb in a
# network namespace of their own, on a fresh stand-in machine. Arguments go to xunit.console.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
if [ -z "${PTB_NETNS:-}" ]; then
  dotnet build "$ROOT/tests/PrinterToolbox.Tests.csproj" -nologo -v q
  export PTB_RUNNER="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe"
  exec unshare -n env PTB_NETNS=1 xvfb-run -a "$0" "$@"
fi
ip link set lo up
export PTB_HOST="$ROOT/.host/test-$$"
. "$ROOT/stubs/env.sh"
start_site
trap 'kill $SITE_PID 2>/dev/null; rm -rf "$PTB_HOST" "$PTB_HOST.xml"' EXIT
cd "$PTB_HOST"
results="$PTB_HOST.xml"
status=0
mono "$PTB_RUNNER" "$ROOT/tests/bin/Debug/net48/PrinterToolbox.Tests.dll" -noappdomain -xml "$results" "$@" || status=$?
python3 - "$results" <<'PY' || status=1
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
passed, failed = int(a.get("passed")), int(a.get("failed")) + int(a.get("errors", "0"))
print(f"{passed} passed, {failed} failed")
sys.exit(1 if failed or passed == 0 else 0)
PY
exit $status
