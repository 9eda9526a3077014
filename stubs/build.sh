#!/bin/sh
# Builds the native stand-ins in stubs/ (see each source's header). Usage: stubs/build.sh <output dir>
# The transcribe.cpp stand-in goes to <output dir>/transcribe-cpp/transcribe.dll, where TranscribeCpp looks.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/out}
mkdir -p "$out/transcribe-cpp"
gcc -O2 -shared -fPIC -o "$out/transcribe-cpp/transcribe.dll" "$here/transcribe-cpp/transcribe.c" -lm
