#!/usr/bin/env bash
# Builds everything, starts the stand-ins and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-standins.sh
dotnet test Jasmine.sln
