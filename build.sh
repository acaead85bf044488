#!/usr/bin/env bash
# Builds the whole solution (with the native dwgloader stand-in) and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if [ -f stubs/dwgloader/dwgloader.c ]; then
  gcc -shared -fPIC -O2 -o stubs/dwgloader/libdwgloader_x64.so stubs/dwgloader/dwgloader.c
fi
dotnet build Calbedex.slnx -c Release -nologo -v q
runner="$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
mono "$runner" tests/Calbedex.Tests/bin/Release/net48/Calbedex.Tests.dll -noshadow -xml tests/Calbedex.Tests/bin/results.xml
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/Calbedex.Tests/bin/results.xml").getroot().find("assembly")
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
