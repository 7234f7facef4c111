#!/usr/bin/env bash
# Starts the launcher against the stand-ins in stubs/: builds what is missing, publishes a site
# (the sample game unless SITE is given), serves it on a free port on 127.0.0.1 and starts the
# launcher from GAME_FOLDER (a new empty folder unless given), under Xvfb when no DISPLAY is set.
# Usage: ./start.sh [GAME_FOLDER] [SITE]
set -e
cd "$(dirname "$0")"
here=$PWD
for p in ATLauncher_NX.csproj stubs/UpdateServer stubs/Game; do dotnet build -nologo -v q "$p" >/dev/null; done
out=$here/bin/Debug/net48
game=${1:-$(mktemp -d /tmp/nxgame.XXXXXX)}
site=$2
if [ -z "$site" ]; then
  site=$(mktemp -d /tmp/nxsite.XXXXXX)
  python3 stubs/publish_site.py "$site" --exe stubs/Game/bin/Debug/net48/Atlantica.exe
fi
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$site" "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
mkdir -p "$game"
cp "$out/ATLauncher_NX.exe" "$out/ATLauncher_NX.exe.config" "$out/nxwinapi.so" "$game/"
echo "game folder: $game  site: $site  server: http://127.0.0.1:$port"
export AO_PATCH_URL=http://127.0.0.1:$port AO_API_URL=http://127.0.0.1:$port
export AO_CRASH_URL=http://127.0.0.1:$port/crash/upload AO_GAME_HOST=127.0.0.1
cd "$game"
if [ -n "$DISPLAY" ]; then mono ATLauncher_NX.exe
else xvfb-run -a -s "-screen 0 1920x1080x24" mono ATLauncher_NX.exe; fi
