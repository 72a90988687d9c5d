#!/usr/bin/env bash
# Builds everything and runs every test: the README's one test command.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelreRen.slnx
dotnet test TelreRen.slnx --no-build
