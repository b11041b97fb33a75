#!/bin/sh
# Launcher for the QuataroSquawk player on Linux, the program squawk.helper in bridge.json names here: a Mono .exe
# cannot be started directly, so this runs the one built in 002_QuataroSquawk (Debug, or $CONFIGURATION) with mono.
# The player is a window: DISPLAY must be set (xvfb-run -a, or Xvfb :99 and DISPLAY=:99).
here=$(dirname "$(readlink -f "$0")")
exec mono "$here/../002_QuataroSquawk/bin/${CONFIGURATION:-Debug}/net48/QuataroSquawk.exe" "$@"
