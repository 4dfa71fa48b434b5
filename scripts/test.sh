#!/usr/bin/env bash
# Builds everything and runs the tests under Mono; the last line says "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
for pkg in mono-complete xvfb xauth gcc python3-tk; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build Torvizo.sln -c Debug -nologo -v q -clp:ErrorsOnly
# The stand-in for the Windows API, which stubs/winapi/mono.config maps for mono.
gcc -shared -fPIC -O2 -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c

out=tests/Torvizo.Tests/bin/Debug/net48
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
xml=$(mktemp)
status=0
MONO_CONFIG="$PWD/stubs/winapi/mono.config" LD_LIBRARY_PATH="$PWD/stubs/winapi" xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" "$out/Torvizo.Tests.dll" -noshadow -xml "$xml" || status=$?
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
passed = failed = skipped = 0
for a in ET.parse(sys.argv[1]).getroot().iter("assembly"):
    passed += int(a.get("passed", 0)); failed += int(a.get("failed", 0)) + int(a.get("errors", 0)); skipped += int(a.get("skipped", 0))
print(f"{passed} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
PY
rm -f "$xml"
exit $status
