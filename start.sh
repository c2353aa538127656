#!/usr/bin/env bash
# Starts Ixreza as a user runs it: the server stand-in (stubs/Server) in the background, then the device stand-in
# (example/) on this terminal, reading one command a line. Usage: ./start.sh [< commands.txt]
set -euo pipefail
cd "$(dirname "$0")"
url=${IXREZA_SERVER:-http://127.0.0.1:5080/}
export IXREZA_IMAGES_SERVER=${IXREZA_IMAGES_SERVER:-${url}images/}
dotnet build stubs/Server/Server.csproj -nologo -v q >/dev/null
dotnet build example/Example.csproj -nologo -v q >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/IxrezaServer.dll "$url" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do curl -s -o /dev/null "${IXREZA_IMAGES_SERVER}images.dict" && break; sleep 0.2; done
dotnet example/bin/Debug/net10.0/Example.dll "$url"
