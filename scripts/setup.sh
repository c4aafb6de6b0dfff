#!/usr/bin/env bash
# Installs what a fresh machine lacks for the build, the tests and the start.
set -euo pipefail
command -v dotnet >/dev/null || { echo "dotnet SDK missing" >&2; exit 1; }
