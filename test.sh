#!/usr/bin/env bash
# Builds the app, the stand-ins and the tests, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
xvfb-run -a -s "-screen 0 1600x1200x24" dotnet test tests/DiskHealth.Tests -nologo 2>&1 | tee build/test.log
# The plain closing line that CI reads.
grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' build/test.log | tail -1 | tr -d ',' | awk '{ print $4 " passed, " $2 " failed" }'
