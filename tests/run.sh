#!/usr/bin/env bash
# Builds SatTrack and its tests, builds the pty shim, and runs the tests under Mono and Xvfb.
# Settings that the tests save go to a temporary HOME, not the user's.
set -eo pipefail
top="$(cd "$(dirname "$0")/.." && pwd)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
dotnet build "$top/tests/SatTrack.Tests.csproj" -nologo -v q
gcc -shared -fPIC -o "$top/stubs/ptyshim.so" "$top/stubs/ptyshim.c" -ldl
cd "$top/tests/bin/Debug/net48"
HOME="$(mktemp -d)" LD_PRELOAD="$top/stubs/ptyshim.so" xvfb-run -a mono "$runner" SatTrack.Tests.dll "$@"
