#!/bin/bash
# Builds the launcher and starts it here, up to date (version 11), against the update server stand-in.
set -e
cd "$(dirname "$0")"
for project in src stubs/UpdateServer stubs/client; do dotnet build -v q "$project"; done
versions=$(mktemp -d)
mkdir "$versions/11"
cp stubs/client/bin/Debug/net48/client.exe src/bin/Debug/net48/
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$versions" http://127.0.0.1:8000/ &
trap "kill $!" EXIT
sleep 1
cd src/bin/Debug/net48
export LEGOUNIVERSE_API=http://127.0.0.1:8000/api
if [ -n "$DISPLAY" ]; then mono legouniverse.exe; else xvfb-run -a mono legouniverse.exe; fi
