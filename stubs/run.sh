#!/usr/bin/env bash
# Start command: bash stubs/run.sh [updaterType] (None, AutoRepo or Server; AutoRepo by default).
# Builds, lays out the git-ignored run/ folder with the update repository, starts the servers
# stand-in and runs the front stand-in with the plug-in, starting it again whenever the plug-in
# reboots.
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

# The update repository: rules.json and, for each version it lists, a zip of the project built
# with that version.
sed -e "s/{port}/$port/g" stubs/rules.json > run/repository/rules.json
package() { # package RULES_KEY PROJECT ZIP_NAME [FILES...]
    local key=$1 project=$2 name=$3 repository=$PWD/run/repository
    shift 3
    for version in $(python3 -c 'import json, sys; print(" ".join(json.load(open(sys.argv[1]))[sys.argv[2]]))' stubs/rules.json "$key"); do
        local build=run/build/${name}_$version
        dotnet build "$project" -c Release -v q -nologo -p:Version="$version" --artifacts-path "$build" > /dev/null
        (cd "$build/bin/$(basename "$project" .csproj)/release" && zip -qr "$repository/${name}_$version.zip" "${@:-.}")
    done
}
package main 001_GetFrontSamplePlugin/src/SamplePlugin.csproj SamplePlugin
package updater stubs/Updater/Updater.csproj Updater
package instance stubs/SampleInstance/SampleInstance.csproj Instance SampleInstance.dll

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
