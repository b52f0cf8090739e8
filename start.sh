#!/usr/bin/env bash
# Starts the program on this machine: builds it, starts the upload stand-in on 127.0.0.1:8765
# (files land in run/uploads), starts Xvfb and trayer when there is no display, and runs the exe
# under Mono from the working folder run/. A first start there points the settings at a copy of
# the sample database (run/db/EasyWare.mdb) and at the upload stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -v q -nologo >/dev/null
mkdir -p run/db
config='run/C:\ProgramData\Spiro360\SpiroConfig.txt'
if [ ! -f "$config" ]; then
    cp stubs/sample.mdb run/db/EasyWare.mdb
    printf 'httpsUploadURL|http://127.0.0.1:8765/upload\ndbLocation|%s\nautoUpload|true\n' "$PWD/run/db/EasyWare.mdb" > "$config"
fi
python3 stubs/upload_server.py 8765 run/uploads &
pids=$!
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1024x768x24 & pids="$pids $!"
    export DISPLAY=:99
    sleep 1
    trayer --edge top --align right --widthtype pixel --width 100 --height 24 & pids="$pids $!"
fi
trap 'kill $pids 2>/dev/null' EXIT
cd run && mono ../src/bin/Debug/net48/LanroFen.exe
