#!/usr/bin/env bash
# Builds the whole solution (stand-ins included) and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalsaNia.slnx -nologo -v q
dotnet test GalsaNia.slnx --no-build -nologo
