#!/bin/bash
# Builds the Windows-hook stand-in (C), the XNA stand-in, the program and the tests, then runs the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd tests/bin/Debug/net48
# The runner's own config gets the legacy policy, so that the game-loop thread's stop at the WPF code (README)
# does not end the runner: Mono reads that policy from the first program's config only.
cp -r "$packages/xunit.runner.console/2.9.3/tools/net48/." runner
sed -i 's#<runtime>#<runtime><legacyUnhandledExceptionPolicy enabled="1" />#' runner/xunit.console.exe.config
XDG_CONFIG_HOME="$PWD/appdata" MONO_IOMAP=all xvfb-run -a mono runner/xunit.console.exe Tests.dll -noshadow
