#!/usr/bin/env bash
# Starts LocalPult off Windows beside the device stand-in (stubs/Device), both in LocalPult's own
# folder: the stand-in links its port there, and libusbser.so is preloaded so that mono can open
# that pseudo-terminal as a serial port. Arguments go to the stand-in: [COM<n>] [--no-crc].
# Closing the window stops the stand-in too.
set -eu
cd "$(dirname "$0")/002_LocalPult/bin/Debug"
coproc DEVICE { exec mono ../../../stubs/Device/bin/Debug/Device.exe "$@"; }
# The stand-in's first line says that its port is ready; its lines are shown as it goes on.
exec 3<&"${DEVICE[0]}"
read -r line <&3
echo "$line"
cat <&3 &
LD_PRELOAD="$PWD/libusbser.so" mono LocalPult.exe
exec {DEVICE[1]}>&-
wait
