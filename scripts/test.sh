#!/usr/bin/env bash
# Starts the local services, then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test ELROLIN.slnx
