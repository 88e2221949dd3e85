#!/usr/bin/env bash
# Builds the solution and runs every test under Mono and Xvfb, against the server of scripts/pg-start.sh.
set -eu
cd "$(dirname "$0")/.."
dotnet build PrinterSmartOut.sln -nologo -v q
bash scripts/gac-npgsql.sh tests/*/bin/Debug/net48 src/PrinterSmartOut/bin/Debug/net48
set +e
xvfb-run -a dotnet test PrinterSmartOut.sln --no-build -nologo -m:1 2>&1 | tee /tmp/pelbetor-test.log
rc=${PIPESTATUS[0]}
grep -oE "Failed: +[0-9]+, Passed: +[0-9]+" /tmp/pelbetor-test.log | awk '{f+=$2; p+=$4} END {print "tests: " p+0 " passed, " f+0 " failed"}'
exit $rc
