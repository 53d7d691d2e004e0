#!/usr/bin/env bash
# The README's test command, run as root: builds the three programs and runs all tests, starting
# what they need: an Xvfb display of its own, the update-server stand-in, and a regular user for the
# installed Uninstall.exe, which refuses an administrator (root under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
# A display of its own, whatever DISPLAY names: Xvfb takes the first free number and prints it.
exec 3< <(exec Xvfb -displayfd 1 -ac -screen 0 1400x1000x24 2>/tmp/cyleren-test-xvfb.log)
xvfb=$!
trap 'kill "$xvfb" 2>/dev/null || true' EXIT
read -t 60 -r number <&3 || { echo "Xvfb did not start:" >&2; cat /tmp/cyleren-test-xvfb.log >&2; exit 1; }
export DISPLAY=:$number
export CYLEREN_TEST_USER=${CYLEREN_TEST_USER:-cyleren}
id "$CYLEREN_TEST_USER" >/dev/null 2>&1 || useradd -m "$CYLEREN_TEST_USER"
bash stubs/update-server/serve.sh
# A test that hangs is stopped after 10 minutes and named.
dotnet test tests/CyleRen.Tests.csproj --blame-hang-timeout 10m --blame-hang-dump-type none
