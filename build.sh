#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests, then runs the tests under mono.
# The tests open windows: DISPLAY must name an X server (xvfb-run -a ./build.sh where none runs).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LocalPult.slnx
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
cd Tests/bin/Debug
# The device stand-in links its port COM7 here. LocalPult opens that pseudo-terminal as a serial
# port: libusbser.so gives it what mono asks of one.
# The stand-ins for Windows libraries lie here too, beside LocalPult.exe; mono looks for them
# beside the runner, xunit.console.exe, and then on LD_LIBRARY_PATH.
LD_LIBRARY_PATH="$PWD" LD_PRELOAD="$PWD/libusbser.so" mono "$runner" Tests.dll -parallel none
