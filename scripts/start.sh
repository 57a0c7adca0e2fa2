#!/usr/bin/env bash
# Starts the program. Starts what it needs when it isn't running (scripts/services.sh): an Xvfb
# screen when DISPLAY is unset, PulseAudio, the libdatachannel stand-in; services.sh also points
# CyreMex__Advanced__FFmpegPath at the FFmpeg 7.1 build.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
source "$root/scripts/services.sh"
exec dotnet run --project "$root/src" -c Release -- "$@"
