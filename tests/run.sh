#!/usr/bin/env bash
# Builds the whole solution (stand-ins included) and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalsaNia.slnx -nologo -v q
# The stand-ins for advapi32/kernel32 (stubs/winapi) lie beside the client's binaries; the in-process tests find them there.
LD_LIBRARY_PATH="$PWD/004_GalsaNia/bin/Debug/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" dotnet test GalsaNia.slnx --no-build -nologo
