#!/usr/bin/env bash
# Builds and starts the app under Mono with the stand-ins; arguments (--demo, --demo-variant one|vm) pass on.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build src/DiskHealth.csproj -nologo -v q
export WMI_HOST_FILE="${WMI_HOST_FILE:-$PWD/stubs/host.xml}"
if [ -n "${DISPLAY:-}" ]; then exec mono src/bin/Debug/net48/DiskHealth.exe "$@"; fi
exec xvfb-run -a mono src/bin/Debug/net48/DiskHealth.exe "$@"
