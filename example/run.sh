#!/usr/bin/env bash
# Starts the example against the stand-ins: the stand-in server on 127.0.0.1 and a fresh copy of the
# stand-in tools in example/work/tools. Settings, history and logs stay in example/work.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ../stubs/server -nologo -v q >/dev/null
dotnet build . -nologo -v q >/dev/null
mkdir -p work
rm -rf work/tools && cp -r ../stubs/tools work/tools
[ -f work/settings.json ] || cp settings.json work/settings.json
dotnet ../stubs/server/bin/Debug/net10.0/StandInServer.dll &
server=$!
trap 'kill $server' EXIT
sleep 1
cd work && dotnet ../bin/Debug/net10.0/GachaOps.Example.dll settings.json
