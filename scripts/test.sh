#!/usr/bin/env bash
# Builds the program and runs every test. Starts what the tests need when it isn't running:
# an Xvfb screen (1920x1080, 24-bit) for X11 capture.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
source "$root/scripts/services.sh"
dotnet test "$root/tests/CyreMex.Avalonia.Tests" -c Release --logger "console;verbosity=normal" "$@"
