#!/usr/bin/env bash
# Builds everything and runs the tests under Xvfb, with the modem-line stand-in preloaded.
set -e
cd "$(dirname "$0")"
bash build.sh
out=tests/bin/Debug/net48
xvfb-run -a env LD_PRELOAD="$PWD/stubs/modemlines.so" mono $out/xunit.console.exe $out/CommunicationApp.Tests.dll
