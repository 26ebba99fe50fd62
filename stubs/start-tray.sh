#!/bin/sh
# Starts the tray resident (EvdeLor) here, on an X display (for example under xvfb-run -a): writes a
# launch config with rooted paths that watches one folder and starts the desktop-app stand-in
# (valtario-app.sh) with the placeholder icon (valtario.ico), then runs the tray on it.
# Usage: stubs/start-tray.sh [data folder] [watched folder]
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "${1:-/tmp/valtario-resident}" "${2:-/tmp/valtario-watched}"
data=$(cd "${1:-/tmp/valtario-resident}" && pwd)
watched=$(cd "${2:-/tmp/valtario-watched}" && pwd)
cat > "$data/launch.json" <<CONFIG
{"dataDirectory":"$data","executable":"$here/valtario-app.sh","icon":"$here/valtario.ico","folders":["$watched"]}
CONFIG
exec mono "$here/../EvdeLor/bin/Debug/net48/EvdeLor.exe" --run "$data/launch.json"
