#!/usr/bin/env bash
# Start helper for a try of the window (not part of the program): builds a channel from a folder of
# game files with the patch-server stand-in, serves it on 127.0.0.1, puts the built launcher (with
# the kernel32 stand-in) into a game folder with PatchServer.ini pointing at it, and opens the
# window under Xvfb. --mirror lets the launcher read the stand-in's launcher.json (news, status,
# game server).
# usage: stubs/start-window.sh <game files> <game folder> [port] [launcher options...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
files=$1; game=$2; port=${3:-8080}
shift $(( $# < 3 ? $# : 3 ))
channel=$(mktemp -d)
python3 "$here/patchserver/build_channel.py" "$files" "$channel" --port "$port"
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$channel" >/dev/null 2>&1 &
trap 'kill $!' EXIT
mkdir -p "$game"
# launcher/ stays behind: command-line runs from the build folder leave their saved config there
find "$here/../src/bin/Debug/net48" -mindepth 1 -maxdepth 1 ! -name launcher -exec cp -r {} "$game/" \;
printf 'Host=http://127.0.0.1:%s\r\nRootPath=live\r\n' "$port" > "$game/PatchServer.ini"
cd "$game"
MONO_IOMAP=all xvfb-run -a mono Launcher.exe --mirror "http://127.0.0.1:$port" "$@"
