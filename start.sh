#!/bin/bash
# Builds the program and starts it from its output folder under Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build src/Game.csproj
cd src/bin/Debug/net48
MONO_IOMAP=all exec xvfb-run -a mono Game.exe "$@"
