#!/usr/bin/env bash
# Starts the WinForms example under mono: ./example.sh [HOST PORT [PASSWORD]]
# Without a host it first starts the stand-in server on 127.0.0.1:5999 (stopped on exit).
# Without a DISPLAY it runs on a new Xvfb display.
set -euo pipefail
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null; }
dotnet build examples/WinFormsViewer -nologo -v q >/dev/null
dotnet build stubs/RfbServer -nologo -v q >/dev/null
if [ $# -eq 0 ]; then
  mono stubs/RfbServer/bin/Debug/net48/RfbServer.exe 5999 --cut-text "hello from the stand-in" &
  trap 'kill $!' EXIT
  sleep 1
  set -- 127.0.0.1 5999
fi
viewer=(mono examples/WinFormsViewer/bin/Debug/net48/WinFormsViewer.exe "$@")
if [ -n "${DISPLAY:-}" ]; then "${viewer[@]}"; else xvfb-run -a "${viewer[@]}"; fi
