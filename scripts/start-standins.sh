#!/usr/bin/env bash
# Starts PostgreSQL and the stand-ins in stubs/ on 127.0.0.1 (see README); safe to run again.
# Ports: SQL Server stand-in 14330, outside services 5080, receipt printer 9110 (SQL_PORT,
# OUTSIDE_PORT, PRINTER_PORT and PG_DB override them for a second set beside the first).
set -euo pipefail
SQL_PORT=${SQL_PORT:-14330} OUTSIDE_PORT=${OUTSIDE_PORT:-5080} PRINTER_PORT=${PRINTER_PORT:-9110} PG_DB=${PG_DB:-jasmine_pos}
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

start sqlserver "$SQL_PORT" stubs/SqlServer/SqlServerStandIn.csproj \
  --port "$SQL_PORT" --pg "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=$PG_DB" \
  --init 004_JasmineLocalAPI/Database/schema.sql
start outside "$OUTSIDE_PORT" stubs/OutsideServices/OutsideServicesStandIn.csproj --port "$OUTSIDE_PORT"
start printer "$PRINTER_PORT" stubs/Printer/PrinterStandIn.csproj --port "$PRINTER_PORT" --out .run/printer
