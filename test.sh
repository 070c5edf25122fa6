#!/usr/bin/env bash
# Builds the stand-ins and every part, then runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/pdadminapi
make -s -C stubs/secur32
dotnet build -nologo -v q Security.slnx
export LD_LIBRARY_PATH="$PWD/stubs/pdadminapi:$PWD/stubs/secur32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)
mono "$runner/xunit.console.exe" tests/bin/Debug/net48/IBM.Taltavel.AccessManager.Tests.dll
