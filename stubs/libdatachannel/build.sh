#!/bin/sh
# Builds the libdatachannel stand-in: ./build.sh <output-folder>  ->  <output-folder>/libdatachannel.so
set -e
out="${1:?usage: $0 <output-folder>}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -pthread -Wall -Wextra -fvisibility=hidden -o "$out/libdatachannel.so" "$(dirname "$0")/datachannel_stub.c"
