#!/usr/bin/env bash
# Starts the SQL Server stand-in with the wsev schema on 127.0.0.1:14330 and the host beside it;
# the host runs until the end of its input or SIGTERM. The database file is host/wsev.db.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q MinoTia.WSEventing.Host.csproj >/dev/null
out=bin/Debug/net48
mono "$out/SqlServer.exe" 14330 wsev.db "$out/Sql/wsev.sql" &
server=$!
trap 'kill $server' EXIT
sleep 2
mono "$out/MinoTia.WSEventing.Host.exe"
