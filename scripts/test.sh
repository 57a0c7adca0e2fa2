#!/usr/bin/env bash
# Builds the program and runs every test. Starts what the tests need when it isn't running
# (scripts/services.sh), and ends with the plain summary line 'N passed, N failed'.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
source "$root/scripts/services.sh"
log=$(mktemp)
status=0
dotnet test "$root/tests/CyreMex.Avalonia.Tests" -c Release --logger "console;verbosity=normal" "$@" 2>&1 | tee "$log" || status=$?
passed=$(sed -n 's/^ *Passed: *\([0-9]*\).*/\1/p' "$log" | tail -1)
failed=$(sed -n 's/^ *Failed: *\([0-9]*\).*/\1/p' "$log" | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
rm -f "$log"
exit "$status"
