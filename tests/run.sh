#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with xunit's net48 console runner.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q . || exit 1
runner="$(dotnet msbuild -nologo -getProperty:NuGetPackageRoot)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
timeout 900 xvfb-run -a mono "$runner" bin/Debug/net48/ECLibSharpExample.Tests.dll -noshadow | tee /tmp/eclib-tests.out
status=${PIPESTATUS[0]}
# The closing line in the plain form: passed and failed counts.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/eclib-tests.out |
  awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit "$status"
