#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; prints "N passed, N failed" last.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build SELDANOR.Deploy.Calralia.slnx -nologo -v q || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp)
mono "$runner" tests/SELDANOR.Deploy.Calralia.Tests/bin/Debug/SELDANOR.Deploy.Calralia.Tests.dll -noshadow -parallel none | tee "$out"
status=${PIPESTATUS[0]}
line=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
rm -f "$out"
exit $status
