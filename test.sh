#!/usr/bin/env bash
# Builds, starts the stand-in mail host (stubs/mailhost.js), runs the tests and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build
mkdir -p stubs/run
node stubs/mailhost.js > stubs/run/mailhost.log 2>&1 &
host=$!
trap 'kill $host' EXIT
for _ in $(seq 50); do grep -q ready stubs/run/mailhost.log && break; sleep 0.2; done
dotnet test --no-build
