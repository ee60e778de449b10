#!/usr/bin/env bash
# Build, IEEE database download at start-up from the stand-in of stubs/, then LanlaTia's --self-test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -c Release
out=bin/Release/net48
work=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$work"' EXIT
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
TMPDIR="$work" stubs/ieee-server.sh "$port" >"$work/ieee.log" 2>&1 & pids+=($!)
Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$work/display" 2>"$work/xvfb.log" & pids+=($!)
for _ in $(seq 50); do [ -s "$work/display" ] && break; sleep 0.2; done
export DISPLAY=":$(cat "$work/display")"

rm -f "$out/ieee-vendors.tsv" "$out/self-test.txt"
LANLATIA_IEEE_URL="http://127.0.0.1:$port/" mono "$out/LanlaTia.exe" & app=$!; pids+=("$app")
for _ in $(seq 60); do [ -f "$out/ieee-vendors.tsv" ] && break; sleep 1; done
kill "$app"
grep -q "^00000C	Cisco" "$out/ieee-vendors.tsv" || { echo "FAIL: ieee-vendors.tsv not written at start-up within 60 s"; exit 1; }
echo "ieee-vendors.tsv: $(wc -l <"$out/ieee-vendors.tsv") prefixes"

mono "$out/LanlaTia.exe" --self-test
grep PASS "$out/self-test.txt"
