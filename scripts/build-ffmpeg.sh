#!/usr/bin/env bash
# Builds FFmpeg 7.1 shared libraries + the ffmpeg/ffprobe programs from Debian 13
# (trixie)'s own `ffmpeg` source package, into a cache folder outside the repo:
#   ${CYREMEX_FFMPEG_DIR:-/var/cache/cyremex/ffmpeg-7.1}/{bin,lib,include}
# (the sonames FFmpeg.AutoGen 7.1.1 loads: avcodec-61, avformat-61, avutil-59, ...).
# Runs as root on Debian 12 (bookworm); idempotent: skips if already built.
# The trixie deb-src entry lives in a private, temporary apt configuration; the
# system's apt sources, lists and caches are left untouched.
set -euo pipefail

DIR="${CYREMEX_FFMPEG_DIR:-/var/cache/cyremex/ffmpeg-7.1}"
if [[ -e "$DIR/lib/libavcodec.so.61" && -x "$DIR/bin/ffmpeg" ]]; then
  echo "FFmpeg already built in $DIR ($("$DIR/bin/ffmpeg" -hide_banner -version | sed -n 1p)); skipping."
  exit 0
fi

# Build dependencies (bookworm packages). libva-dev is optional (VAAPI).
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y --no-install-recommends \
  build-essential nasm pkg-config libx264-dev dpkg-dev xz-utils ca-certificates debian-archive-keyring
apt-get install -y --no-install-recommends libva-dev || echo "libva-dev unavailable: building without VAAPI"

# Reuse the mirror host of the system's own sources (default deb.debian.org).
MIRROR=$(cat /etc/apt/sources.list /etc/apt/sources.list.d/*.{list,sources} 2>/dev/null | grep -v '^\s*#' \
  | grep -oE 'https?://[^ /]+/debian/?( |$)' | head -n1 | tr -d ' ' || true)
MIRROR="${MIRROR:-http://deb.debian.org/debian}"; MIRROR="${MIRROR%/}"

WORK=$(mktemp -d /tmp/cyremex-ffmpeg.XXXXXX)
trap 'rm -rf "$WORK"' EXIT
mkdir -p "$WORK/lists/partial" "$WORK/cache/archives/partial" "$WORK/src"
echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $MIRROR trixie main" > "$WORK/sources.list"
APT_OPTS=(-o Dir::Etc::SourceList="$WORK/sources.list" -o Dir::Etc::SourceParts=/dev/null
          -o Dir::State::Lists="$WORK/lists" -o Dir::Cache="$WORK/cache" -o APT::Sandbox::User=root)
apt-get "${APT_OPTS[@]}" update -qq
(cd "$WORK/src" && apt-get "${APT_OPTS[@]}" source --download-only ffmpeg \
  && dpkg-source --no-check -x ./ffmpeg_*.dsc ffmpeg)
SRC="$WORK/src/ffmpeg"
VERSION=$(cat "$SRC/VERSION" 2>/dev/null || dpkg-parsechangelog -l "$SRC/debian/changelog" -S Version)
[[ "$VERSION" == 7.1* ]] || { echo "error: trixie ships FFmpeg $VERSION, not 7.1.x" >&2; exit 1; }
echo "Building FFmpeg $VERSION (Debian $(dpkg-parsechangelog -l "$SRC/debian/changelog" -S Version)) into $DIR"

VAAPI=--disable-vaapi; pkg-config --exists libva && VAAPI=--enable-vaapi
cd "$SRC"
./configure --prefix="$DIR" --enable-shared --disable-static --enable-gpl --enable-libx264 \
  --disable-doc --disable-debug --disable-ffplay --enable-ffmpeg --enable-ffprobe \
  --enable-postproc "$VAAPI"
# RUNPATH $ORIGIN/../lib on programs and libraries, so bin/ffmpeg finds lib/ without
# LD_LIBRARY_PATH. (ld reads LD_RUN_PATH; a '$' in --extra-ldflags gets mangled by
# FFmpeg's configure/make escaping.)
LD_RUN_PATH='$ORIGIN/../lib' make -j"$(nproc)"
make install DESTDIR="$WORK/stage"   # staged: $DIR gets only a build that passed the checks
S="$WORK/stage$DIR"

# Verify: the program runs without LD_LIBRARY_PATH, is 7.1, and has the needed components.
FIRST=$("$S/bin/ffmpeg" -hide_banner -version | sed -n 1p)
[[ "$FIRST" == *"version 7.1"* ]] || { echo "error: built ffmpeg is not 7.1: $FIRST" >&2; exit 1; }
for c in decoders:h264 decoders:rawvideo encoders:libx264 encoders:png muxers:mp4 muxers:matroska \
         muxers:h264 muxers:image2 demuxers:mov,mp4 demuxers:matroska,webm demuxers:h264; do
  LIST=$("$S/bin/ffmpeg" -hide_banner "-${c%%:*}")
  [[ "$LIST" == *" ${c#*:}"[\ ,]* ]] || { echo "error: ffmpeg lacks ${c%%:*} ${c#*:}" >&2; exit 1; }
done
mkdir -p "$DIR" && cp -a "$S/." "$DIR/"
ls "$DIR/lib/libavcodec.so.61" && "$DIR/bin/ffmpeg" -hide_banner -version | sed -n 1p
echo "Built FFmpeg $VERSION in $DIR"
