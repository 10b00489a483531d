#!/usr/bin/env bash
# Builds the library, the examples, the WPF app and the tests, then runs the tests under Mono.
set -eu
cd "$(dirname "$0")"
dotnet build RssProvider.csproj -nologo -v q
dotnet build examples/Example.csproj -nologo -v q
dotnet build examples/DesignHost/DesignHost.csproj -nologo -v q
dotnet build MibeNia/MibeNia.csproj -nologo -v q
dotnet build tests/Tests.csproj -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp)
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
set -e
# the plain closing line: N passed, N failed
awk '/Tests  Total:/ { gsub(",", ""); t=$3; e=$5; f=$7; s=$9; printf "%d passed, %d failed, %d skipped\n", t-e-f-s, f+e, s }' "$out"
exit $rc
