#!/usr/bin/env bash
# Starts the SQL Server stand-in, builds and runs the example under Mono, stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -c Release -nologo -v q
python3 stubs/sqlserver/sqlserver.py --port 14330 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
mono example/bin/Release/net48/Example.exe
