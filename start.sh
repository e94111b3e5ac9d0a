#!/usr/bin/env bash
# Builds the program and starts it under Mono with the stand-ins in stubs/. Arguments are handed
# on to the program; file names among them are taken from the current folder.
set -euo pipefail
args=()
for a in "$@"; do case "$a" in --*) args+=("$a") ;; *) args+=("$(realpath -m -- "$a")") ;; esac; done
cd "$(dirname "$0")"
dotnet build src -v q -nologo >/dev/null
source stubs/env.sh
cd stubs
mono ../src/bin/Debug/net48/ZALVIZO-Updater.exe "${args[@]}"
