#!/usr/bin/env bash
# Starts PostgreSQL and the stand-ins in stubs/ on 127.0.0.1 (see README); safe to run again.
# Ports: SQL Server stand-in 14330, outside services 5080, receipt printer 9110.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run

# PostgreSQL 15 keeps the SQL Server stand-in's data.
pg_lsclusters -h | grep -q "^15 *main" || pg_createcluster 15 main >/dev/null
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null

start() { # name port project [args...]
  local name=$1 port=$2 proj=$3; shift 3
  [ -f "$(dirname "$proj")/Program.cs" ] || return 0
  if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then return 0; fi
  dotnet build -v q -nologo "$proj" >/dev/null
  nohup dotnet run --no-build --project "$proj" -- "$@" >".run/$name.log" 2>&1 &
  for _ in $(seq 1 120); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && return 0
    sleep 0.5
  done
  echo "$name did not start; see .run/$name.log" >&2; cat ".run/$name.log" >&2; return 1
}

start sqlserver 14330 stubs/SqlServer/SqlServerStandIn.csproj \
  --port 14330 --pg "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=jasmine_pos" \
  --init 004_JasmineLocalAPI/Database/schema.sql
start outside 5080 stubs/OutsideServices/OutsideServicesStandIn.csproj --port 5080
start printer 9110 stubs/Printer/PrinterStandIn.csproj --port 9110 --out .run/printer
