#!/bin/bash
# Builds ALNOTIX, its tests and the user32 stand-in, then runs the tests under Mono and Xvfb.
# The state folder (XDG_DATA_HOME), the home folder and the registry are temporary copies.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ALNOTIX.Tests -nologo -v q
cc -shared -fPIC -o tests/ALNOTIX.Tests/bin/Debug/net48/libuser32.so stubs/user32/user32.c
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
scratch="$(mktemp -d)"
trap 'rm -rf "$scratch"' EXIT
mkdir -p "$scratch/data" "$scratch/home"
cp -r stubs/registry "$scratch/registry"
status=0
XDG_DATA_HOME="$scratch/data" HOME="$scratch/home" MONO_REGISTRY_PATH="$scratch/registry" \
  xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/ALNOTIX.Tests/bin/Debug/net48/ALNOTIX.Tests.dll -noshadow -xml "$scratch/results.xml" || status=$?
python3 - "$scratch/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    total, failed = int(a.get("total")), int(a.get("failed")) + int(a.get("errors"))
except Exception:
    total, failed = 1, 1
print("%d passed, %d failed" % (total - failed, failed))
PY
exit $status
