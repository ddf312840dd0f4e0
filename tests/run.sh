#!/usr/bin/env bash
# Builds Express.sln and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Express.sln -nologo -v q

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Express.Tests.dll -noshadow
