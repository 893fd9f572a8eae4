#!/usr/bin/env bash
# Installs what is missing (Debian: mono-complete, xvfb), builds the solution and runs every test
# project under mono. Prints "N passed, N failed" last; exits non-zero on any failure.
set -uo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi

dotnet build GalreRo.RemoteCoreSDK.sln -nologo -v q || exit 1

runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net48/xunit.console.exe | tail -n 1)
passed=0 failed=0 status=0
for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
  out=$(mktemp)
  xvfb-run -a mono "$runner" "$dll" -parallel none -noshadow 2>&1 | tee "$out"
  [ "${PIPESTATUS[0]}" -eq 0 ] || status=1
  summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -n 1)
  [ -n "$summary" ] || { status=1; failed=$((failed + 1)); continue; }
  read -r total errors fails skipped <<<"$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
  passed=$((passed + total - errors - fails - skipped))
  failed=$((failed + errors + fails))
  rm -f "$out"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] || status=1
exit $status
