#!/usr/bin/env bash
# Starts SmartGBCollector against the stand-in collector server (stubs/ForgeGateServer) on this
# machine: builds both, starts the stand-in in the background, points settings.json at it when no
# server is set, runs the program with Mono and stops the stand-in when the program ends.
set -eu
cd "$(dirname "$0")/.."
port="${PORT:-5080}"
dotnet build SmartGBCollector.sln -v q -nologo
mono stubs/ForgeGateServer/bin/Debug/net48/ForgeGateServer.exe "$port" stubs/ForgeGateServer/sites.json &
server=$!
trap 'kill $server 2>/dev/null' EXIT
[ -f stubs/jobs.db ] || sqlite3 stubs/jobs.db < stubs/jobs.sql

settings_dir=/usr/share/ExampleVendor/SmartGBCollector
mkdir -p "$settings_dir"
[ -f "$settings_dir/settings.json" ] || echo '{}' > "$settings_dir/settings.json"
if ! grep -q '"ServerBaseUrl": "[^"]' "$settings_dir/settings.json"; then
  python3 -c 'import json,sys; p=sys.argv[1]; s=json.load(open(p)); s["ServerBaseUrl"]=sys.argv[2]; json.dump(s,open(p,"w"),indent=2)' \
    "$settings_dir/settings.json" "http://127.0.0.1:$port"
fi

if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/SmartGBCollector.exe
else xvfb-run -a mono src/bin/Debug/net48/SmartGBCollector.exe; fi
