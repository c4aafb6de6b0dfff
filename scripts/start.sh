#!/usr/bin/env bash
# Starts the stand-ins (scripts/start-standins.sh), then the LocalAPI on http://127.0.0.1:5000 in the
# foreground (API_PORT overrides it; SQL_PORT and OUTSIDE_PORT point it at a second set of stand-ins).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-standins.sh
if [ -n "${SQL_PORT:-}" ]; then
  export ConnectionStrings__POSConnString="Server=127.0.0.1,$SQL_PORT;Database=JasmineLocal;User Id=sa;Password=StandIn#1;Encrypt=False;TrustServerCertificate=True"
fi
if [ -n "${OUTSIDE_PORT:-}" ]; then
  export CloudServices__BaseUrl="http://127.0.0.1:$OUTSIDE_PORT/api/v1/" Deliverect__ApiBaseUrl="http://127.0.0.1:$OUTSIDE_PORT/deliverect"
fi
dotnet build -v q -nologo 004_JasmineLocalAPI/JasmineLocalAPI.csproj >/dev/null
# The program reads appsettings.json from its working folder, the build output.
cd 004_JasmineLocalAPI/bin/Debug/net10.0
exec dotnet JasmineLocalAPI.dll --urls "http://127.0.0.1:${API_PORT:-5000}"
