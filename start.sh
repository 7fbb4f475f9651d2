#!/usr/bin/env bash
# Starts the stand-in server and the program on loopback, the program pointed at the stand-in server.
# Optional: MIC=/path/speech.wav SYSTEM=/path/other.wav ./start.sh  (WAV files that stand in for the audio devices)
set -euo pipefail
cd "$(dirname "$0")"
stub=http://127.0.0.1:5099
dotnet run --project stubs/StubServer -- --urls "$stub" &
trap 'kill $! 2>/dev/null' EXIT
dotnet run --project app -- --urls http://127.0.0.1:5080 \
  --Servers:Ai="$stub/v1/" --Servers:Models="$stub/models/" --Servers:License="$stub/license/activate" \
  --Devices:Microphone="${MIC:-}" --Devices:System="${SYSTEM:-}" --FilePicker:Files="${FILES:-}" \
  --DataDirectory="${DATA:-$HOME/.local/share/meeting-assistant}"
