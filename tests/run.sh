#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; the last line is "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build Backend.sln -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
results=tests/bin/results.xml
rm -f "$results"
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none -xml "$results" "$@"
rc=$?
python3 - "$results" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    assemblies = ET.parse(sys.argv[1]).getroot().findall('assembly')
except Exception:
    assemblies = []
passed = sum(int(a.get('passed', 0)) for a in assemblies)
failed = sum(int(a.get('failed', 0)) + int(a.get('errors', 0)) for a in assemblies)
print('%d passed, %d failed' % (passed, failed if assemblies else max(failed, 1)))
PY
exit $rc
