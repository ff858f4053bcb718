#!/usr/bin/env bash
# Builds and runs the tests: starts the SQL Server stand-in of stubs/SqlServer on 127.0.0.1:1433
# with a new database made from db/schema.sql, runs `dotnet test` and stops the stand-in after.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer -c Release -v q
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll "$data/canales.sqlite" db/schema.sql > "$data/stand-in.log" 2>&1 &
pid=$!
trap 'kill $pid; rm -rf "$data"' EXIT
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.5; done
dotnet test tests "$@"
