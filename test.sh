#!/usr/bin/env bash
# Compila tudo e corre os testes xunit sob Mono, num ecrã virtual.
set -e
cd "$(dirname "$0")"
for p in src stubs/PatchServer stubs/Game tests; do dotnet build -nologo -v q "$p"; done
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/Testes.dll
