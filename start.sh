#!/usr/bin/env bash
# Builds, starts the stand-in device (options such as --bootloader are passed on to it), and
# then the program, under Xvfb where no display is set.
set -e
cd "$(dirname "$0")"
bash build.sh
echo "The stand-in device's port follows: type it into COM-Port."
mono stubs/Device/bin/Debug/net48/DeviceStandIn.exe "$@" &
trap "kill $!" EXIT
display=""
[ -n "${DISPLAY:-}" ] || display="xvfb-run -a"
$display env LD_PRELOAD="$PWD/stubs/modemlines.so" mono src/bin/Debug/net48/CommunicationApp.exe
