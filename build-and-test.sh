#!/usr/bin/env bash
# Builds every part that builds on Linux (Core, Helper, Setup) and runs every test:
# the net10.0 tests with dotnet test, the installer's net48 tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build ObriNix.Windows.Setup/ObriNix.Windows.Setup.csproj -nologo
dotnet test tests/ObriNix.Windows.Tests/ObriNix.Windows.Tests.csproj -nologo
dotnet build tests/ObriNix.Windows.Setup.Tests/ObriNix.Windows.Setup.Tests.csproj -nologo

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# A throwaway HOME keeps the installer's registry values and desktop shortcut out of the real profile.
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" MONO_IOMAP=all mono "$runner" \
  tests/ObriNix.Windows.Setup.Tests/bin/Debug/net48/ObriNix.Windows.Setup.Tests.dll
