#!/usr/bin/env bash
# Starts the board stand-in (stubs/Board) on a serial port at PATH, made by socat as a pty.
# With a command after PATH, runs that command while the board is up, then stops the board;
# without one, serves until it is stopped.
# Usage: bash stubs/board.sh PATH [COMMAND ...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=$1; shift
dotnet build "$here/Board/Board.csproj" -o "$here/Board/bin/run" -v q -nologo >&2
socat pty,raw,echo=0,link="$port" EXEC:"dotnet $here/Board/bin/run/Board.dll" &
board=$!
trap 'kill $board 2>/dev/null' EXIT
for _ in $(seq 100); do [ -e "$port" ] && break; sleep 0.1; done
if [ $# -eq 0 ]; then wait $board; else "$@"; fi
