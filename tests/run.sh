#!/usr/bin/env bash
# Builds the add-in, its stand-ins and the tests, installs the solver stand-in, and runs the tests
# under Mono (on a virtual display when none is set). Ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/LannoLix.Tests -nologo -v q
dotnet build stubs/NXHost -nologo -v q
bash stubs/solver/install.sh
export MONO_IOMAP=all
run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x1024x24")
results=$(mktemp --suffix=.xml)
"${run[@]}" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    tests/LannoLix.Tests/bin/Debug/net48/LannoLix.Tests.dll -noshadow -xml "$results" "$@" || true
passed=$(grep -o 'passed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
errors=$(grep -o 'errors="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
[ -z "$failed" ] || failed=$((failed + ${errors:-0}))
echo "${passed:-0} passed, ${failed:-1} failed"
[ "${failed:-1}" = 0 ] && [ "${passed:-0}" -gt 0 ]
