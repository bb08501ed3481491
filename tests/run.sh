#!/usr/bin/env bash
# Builds the program and its tests, runs every test under Mono and Xvfb, and prints
# "N passed, N failed". Exits non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q Diagnostics.Tests.csproj || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
# The tests keep their settings in a registry of their own, not in the machine's.
export MONO_REGISTRY_PATH=$(mktemp -d)
xvfb-run -a mono "$runner" bin/Debug/net48/Diagnostics.Tests.dll -parallel none -noshadow 2>&1 | grep -v -e Pango-CRITICAL -e '^$' | tee "$out"
status=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$out" | tail -1)
rm -f "$out"
read -r total errors failed skipped < <(echo "$summary" | grep -o '[0-9]\+' | tr '\n' ' ')
total=${total:-0}; errors=${errors:-0}; failed=${failed:-0}; skipped=${skipped:-0}
# A runner that died before its summary counts as one failure.
[ -n "$summary" ] || errors=1
passed=$((total - errors - failed - skipped)); [ "$passed" -ge 0 ] || passed=0
echo "$passed passed, $((failed + errors)) failed, $skipped skipped"
[ "$status" -eq 0 ] && [ "$total" -gt 0 ] && [ $((failed + errors)) -eq 0 ]
