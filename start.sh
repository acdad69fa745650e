#!/usr/bin/env bash
# Starts frmHCT as a user would, with what it needs from stubs/: the update and notice server on
# 127.0.0.1:8765, AutoUpdater.exe on PATH, src/conf.config under ProgramFiles, and an X display
# (Xvfb when DISPLAY is unset).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/src/bin/run"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here/stubs/server" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
dotnet build "$here/src" -o "$out" -nologo -v q
mkdir -p "$out/Program Files (x86)/CTIbackup"
ln -sf "$here/src/conf.config" "$out/Program Files (x86)/CTIbackup/conf.config"
export PATH="$here/stubs:$PATH" ProgramFiles="$out/Program Files"
if [ -n "$DISPLAY" ]; then mono "$out/frmHCT.exe"; else xvfb-run -a mono "$out/frmHCT.exe"; fi
