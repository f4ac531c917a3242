#!/usr/bin/env bash
# Restores and builds every project, then runs the tests under Mono (WPF itself does not run here).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build lcvu.sln -nologo -v q
cd tests/Lcvu.Tests/bin/Debug/net48
MONO_IOMAP=all mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Lcvu.Tests.dll -noshadow
