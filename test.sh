#!/usr/bin/env bash
# Builds everything and runs every test: the README's one test command.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build TelreRen.slnx
# The setup's tests run on net48 through Mono; its forms need a display, which Xvfb gives.
xvfb-run -a dotnet test TelreRen.slnx --no-build
xvfb-run -a mono src/TelreRen.Setup/bin/Debug/net48/TelreRenSetup.exe --self-test
