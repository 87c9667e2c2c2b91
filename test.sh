#!/usr/bin/env bash
# Builds everything (build.sh), then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
bash build.sh
out=tests/Knx.EibnetIp.Tests/bin/Release/net48
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
timeout 1200 mono "$runner" "$out/Knx.EibnetIp.Tests.dll" -noshadow | tee /tmp/knx-test-summary.txt
rc=${PIPESTATUS[0]}
set -e
# The plain closing line, read off the runner's summary.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' /tmp/knx-test-summary.txt |
  while read -r total errors failed skipped; do
    echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
  done
exit "$rc"
