# Sourced by test.sh and start.sh: starts Xvfb when no DISPLAY is set.
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if ! xdpyinfo >/dev/null 2>&1; then
        Xvfb "$DISPLAY" -screen 0 1920x1080x24 -nolisten tcp -noreset >/dev/null 2>&1 &
        for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
    fi
fi

# Starts PulseAudio when no server answers: root allowed, no idle exit, on a fixed socket, with a
# null sink at 48 kHz whose monitor is the default source (@DEFAULT_MONITOR@).
if ! pactl info >/dev/null 2>&1; then
    export PULSE_SERVER=unix:/tmp/cyremex-pulse/native
    if ! pactl info >/dev/null 2>&1; then
        mkdir -p /tmp/cyremex-pulse
        pulseaudio --daemonize=yes --exit-idle-time=-1 --disallow-exit -n \
            --load="module-native-protocol-unix socket=/tmp/cyremex-pulse/native auth-anonymous=1" \
            --load="module-null-sink sink_name=cyremex rate=48000" >/dev/null 2>&1 ||
            echo "PulseAudio did not start" >&2
    fi
fi

# Points the program's Advanced.FFmpegPath setting at FFmpeg 7.1 (scripts/build-ffmpeg.sh), builds the
# libdatachannel stand-in from stubs/libdatachannel when missing or older than its source, and puts it
# on LD_LIBRARY_PATH for DllImport("datachannel").
export CyreMex__Advanced__FFmpegPath=${CyreMex__Advanced__FFmpegPath-${CYREMEX_FFMPEG_DIR:-/var/cache/cyremex/ffmpeg-7.1}}
datachannel_dir=${CYREMEX_DATACHANNEL_DIR:-/var/cache/cyremex/libdatachannel}
datachannel_src=$(cd "$(dirname "${BASH_SOURCE[0]}")/../stubs/libdatachannel" && pwd)
if [ ! "$datachannel_dir/libdatachannel.so" -nt "$datachannel_src/datachannel_stub.c" ]; then
    sh "$datachannel_src/build.sh" "$datachannel_dir"
fi
export LD_LIBRARY_PATH="$datachannel_dir${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
