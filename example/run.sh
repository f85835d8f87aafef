#!/usr/bin/env bash
# Starts the example as a host would: builds everything, starts the licence-server stand-in on
# 127.0.0.1, runs the example with the Win32 stand-in on LD_LIBRARY_PATH and stops the server.
# Usage: example/run.sh [id] [licence text]
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/win32
dotnet build -nologo -v q App.sln >/dev/null
export LD_LIBRARY_PATH="$PWD/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
uri="net.tcp://127.0.0.1:${LICENSE_SERVER_PORT:-8731}/License"
log=$(mktemp)
mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe "$uri" >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do
    grep -q listening "$log" && break
    sleep 0.2
done
mono example/bin/Debug/net48/Example.exe "${1:-}" "${2:-}" "$uri"
echo "licence server:"
cat "$log"
