#!/usr/bin/env bash
# Start command: bash stubs/run.sh [updaterType] (None, AutoRepo or Server; AutoRepo by default).
# Builds, lays out the git-ignored run/ folder, starts the servers stand-in and runs the front
# stand-in with the plug-in, starting it again whenever the plug-in reboots.
set -euo pipefail
cd "$(dirname "$0")/.."
updater_type="${1:-AutoRepo}"
port="${PORT:-8765}"
export MONO_IOMAP=all
dotnet build SamplePlugin.slnx -c Release -v q -nologo
out=bin/Release/net48
plugin=run/Plugins/SamplePlugin
rm -rf run
mkdir -p "$plugin/Instance" run/repository
cp -r 001_GetFrontSamplePlugin/src/$out/. "$plugin/"
cp stubs/SampleInstance/$out/SampleInstance.dll "$plugin/Instance/"
sed -e "s/{port}/$port/g" -e "s/{updaterType}/$updater_type/" stubs/settings.json > "$plugin/settings.json"

mono stubs/Servers/$out/Servers.exe "$port" run/repository > run/servers.log 2>&1 &
servers=$!
trap 'kill $servers' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done

code=0
while mono stubs/FrontHost/$out/FrontHost.exe run || code=$?; [ "$code" -eq 3 ]; do
    echo "== the front starts the plug-in again =="
    code=0
done
exit "$code"
