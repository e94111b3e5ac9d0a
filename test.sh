#!/usr/bin/env bash
# Builds the program and its tests and runs them with the stand-ins in stubs/.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet test tests
