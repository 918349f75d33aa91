#!/usr/bin/env bash
# Builds the part, the stand-ins and the tests, and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/WelsaNor.Tests/WelsaNor.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^.*global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/WelsaNor.Tests/bin/Debug/net48/WelsaNor.Tests.dll -parallel none
