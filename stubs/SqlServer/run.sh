#!/bin/bash
# Makes PostgreSQL ready, starts the SQL Server stand-in on src/schema.sql, runs the command given
# (from the project's folder), and stops the stand-in again.
# usage: bash stubs/SqlServer/run.sh COMMAND...
set -euo pipefail
cd "$(dirname "$0")/../.."
port=14330 # the port of LocalSqlServer in tests/testhost.dll.config and example/App.config
bash stubs/SqlServer/postgres.sh
dotnet build -nologo -v q stubs/SqlServer
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll $port src/schema.sql \
    "Host=localhost;Username=postgres;Password=postgres;Database=rfid_tms" &
standin=$!
trap 'kill $standin' EXIT
until (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null; do
    kill -0 $standin
    sleep 0.2
done
"$@"
