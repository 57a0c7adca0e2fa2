#!/usr/bin/env bash
# Installs what CyreMex.Avalonia needs on Debian 12 (run as root): the X server and X11 libraries for
# capture, PulseAudio for sound, nftables for the firewall, and FFmpeg 7.1 built into a cache folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends \
    xvfb x11-xserver-utils xauth libx11-6 libxext6 libxrandr2 libfontconfig1 libice6 libsm6 \
    pulseaudio pulseaudio-utils libpulse-dev \
    nftables libnftables1 \
    gcc libc6-dev ca-certificates >/dev/null
bash "$here/build-ffmpeg.sh"
bash "$here/pack-ffmpeg.sh"
