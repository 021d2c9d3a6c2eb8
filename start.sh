#!/usr/bin/env bash
# Starts the client service under Mono's mono-service with its host stand-ins.
# Usage: bash start.sh [WORKDIR]   (default: ./run). Stop it: kill $(cat WORKDIR/client.lock)
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
work=$(mkdir -p "${1:-$top/run}" && cd "${1:-$top/run}" && pwd)
bin="$top/GalsaNia.Client.WindowsService/bin/Debug/net48"
# The host's registry (stand-in for Windows with .NET 3.5) and event log live in the work folder.
export MONO_REGISTRY_PATH="$work/registry" MONO_EVENTLOG_TYPE="local:$work/eventlog"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/net framework setup/ndp/v3.5"
mkdir -p "$key" "$work/eventlog"
[ -f "$key/values.xml" ] || printf '<values>\n  <value name="Install" type="int">1</value>\n</values>\n' > "$key/values.xml"
# The patch installer for .msp upgrades, where the client looks (CommonProgramFiles is empty under Mono).
mkdir -p "$work/Sage/SYSAREN/SIM"
cp "$top/stubs/PatchInstaller/bin/Debug/net48/Sage.SYSAREN.Sim.PatchInstaller.exe" "$work/Sage/SYSAREN/SIM/"
export PATH="$top/stubs/shutdown:$PATH"
exec mono-service --no-daemon -l:"$work/client.lock" -d:"$work" "$bin/GalsaNia.Client.WindowsService.exe"
