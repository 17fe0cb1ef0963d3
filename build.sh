#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests, then runs the tests under mono.
# The tests open windows: DISPLAY must name an X server (xvfb-run -a ./build.sh where none runs).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LocalPult.slnx
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mono "$runner" Tests/bin/Debug/Tests.dll -parallel none
