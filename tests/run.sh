#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono with the xunit console runner
# (dotnet test cannot run net48 tests on Linux). Ends with the line 'N passed, N failed'.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build DalviRel.sln -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
results=$(mktemp)
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/DalviRel.Tests/bin/Release/net48/DalviRel.Tests.dll -noshadow -xml "$results" || status=$?
count() { grep -o " $1=\"[0-9]*\"" "$results" | head -n 1 | grep -o '[0-9]*' || echo 0; }
echo "$(count passed) passed, $(( $(count failed) + $(count errors) )) failed"
rm -f "$results"
exit $status
