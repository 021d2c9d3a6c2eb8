#!/usr/bin/env bash
# Builds the whole solution (stand-ins included) and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalsaNia.slnx -nologo -v q
out=$(mktemp)
# The stand-ins for advapi32/kernel32 (stubs/winapi) lie beside the client's binaries; the in-process tests find them there.
status=0
LD_LIBRARY_PATH="$PWD/GalsaNia.Client.WindowsService/bin/Debug/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" dotnet test GalsaNia.slnx --no-build -nologo | tee "$out" || status=$?
# The plain closing line: "N passed, N failed".
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' "$out" | tail -1
rm -f "$out"
exit $status
