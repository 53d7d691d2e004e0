#!/usr/bin/env bash
# The README's test command, run as root: builds the three programs and runs all tests, starting
# what they need: an Xvfb display, the update-server stand-in, and a regular user for the
# installed Uninstall.exe, which refuses an administrator (root under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
export DISPLAY=${DISPLAY:-:99}
if [ ! -e "/tmp/.X11-unix/X${DISPLAY#:}" ]; then
  Xvfb "$DISPLAY" -ac -screen 0 1400x1000x24 >/dev/null 2>&1 &
  for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X${DISPLAY#:}" ] && break; sleep 0.2; done
fi
export CYLEREN_TEST_USER=${CYLEREN_TEST_USER:-cyleren}
id "$CYLEREN_TEST_USER" >/dev/null 2>&1 || useradd -m "$CYLEREN_TEST_USER"
bash stubs/update-server/serve.sh
dotnet test tests/CyleRen.Tests.csproj
