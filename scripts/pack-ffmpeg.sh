#!/usr/bin/env bash
# Packs the FFmpeg 7.1 build (scripts/build-ffmpeg.sh) as the release asset FFmpegManager downloads:
#   ${CYREMEX_RELEASES_DIR:-/var/cache/cyremex/releases}/7.1/ffmpeg-7.1-linux-{x64|arm64}-shared.tar.gz
# with bin/ and lib/ at the archive's root, for the release stand-in (stubs/release-server) to serve.
# Skips when the archive is there.
set -euo pipefail
src="${CYREMEX_FFMPEG_DIR:-/var/cache/cyremex/ffmpeg-7.1}"
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac
out="${CYREMEX_RELEASES_DIR:-/var/cache/cyremex/releases}/7.1/ffmpeg-7.1-linux-$arch-shared.tar.gz"
if [[ -e "$out" ]]; then echo "$out already packed; skipping."; exit 0; fi
mkdir -p "$(dirname "$out")"
tar -czf "$out.part" -C "$src" --exclude=lib/pkgconfig bin lib
mv "$out.part" "$out"
echo "Packed $out"
