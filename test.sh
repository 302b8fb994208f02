#!/usr/bin/env bash
# Builds the three libraries and the tests, starts the SQL Server stand-in, runs the tests under Mono, stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
port=14330 # the port of the SqlServer connection string in tests/App.config
# Not UTC, so that local time and UTC differ; west of UTC, because Mono's web cache takes the UTC expiry time
# that the library passes for local time, and east of UTC that time has passed already.
export TZ=America/Phoenix
dotnet build tests/Obnelio.Tests.csproj -c Release -nologo -v q
python3 stubs/sqlserver/sqlserver.py --port $port &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
status=0
mono "$runner" tests/bin/Release/net48/Obnelio.Tests.dll -noshadow > tests/bin/xunit.log || status=$?
cat tests/bin/xunit.log
awk '/Total:/ { for (i = 1; i < NF; i++) { v = $(i + 1); sub(",", "", v); n[$i] = v }
  print n["Total:"] - n["Failed:"] - n["Errors:"] - n["Skipped:"] " passed, " n["Failed:"] + n["Errors:"] " failed, " n["Skipped:"] " skipped" }' tests/bin/xunit.log
exit $status
