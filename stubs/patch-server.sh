#!/usr/bin/env bash
# Stand-in for the patch server. Lays out, from a folder of game files, what the launcher
# reads: windows/manifest.txt (one line "path|MD5|size" per file, and "@launcher|MD5|size"
# when a launcher exe is given) and windows/files/<MD5>, then serves the output folder on
# 127.0.0.1. The server is exec'd, so whoever started this script can end it by its id.
# Usage: patch-server.sh GAME_DIR OUT_DIR PORT [LAUNCHER_EXE]
set -euo pipefail
game=$1 out=$2 port=$3 launcher=${4:-}
mkdir -p "$out/windows/files"
manifest="$out/windows/manifest.txt"
: > "$manifest"
entry() {
    local md5
    md5=$(md5sum "$2" | cut -d' ' -f1 | tr a-f A-F)
    cp "$2" "$out/windows/files/$md5"
    echo "$1|$md5|$(stat -c %s "$2")" >> "$manifest"
}
(cd "$game" && find . -type f | sed 's|^\./||' | sort) | while IFS= read -r rel; do
    entry "$rel" "$game/$rel"
done
if [ -n "$launcher" ]; then entry @launcher "$launcher"; fi
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
