#!/usr/bin/env bash
# Installs what a fresh machine lacks for the build, the tests and the start.
set -euo pipefail
command -v dotnet >/dev/null || { echo "dotnet SDK missing" >&2; exit 1; }
need=()
[ -x /usr/lib/postgresql/15/bin/postgres ] || need+=(postgresql-15)
fc-list 2>/dev/null | grep -qi "Noto Sans Arabic\|Noto Naskh Arabic" || need+=(fonts-noto-core)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
