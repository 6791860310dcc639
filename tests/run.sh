#!/usr/bin/env bash
# Builds, starts the stand-ins (https://localhost:5001) and the app (http://localhost:5000),
# runs the end-to-end tests one file at a time and stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build AccountPortal.sln
setsid dotnet run --no-build --project stubs/AccountPortal.Stubs > tests/stubs.log 2>&1 &
stubs=$!
setsid dotnet run --no-build --project src --urls http://localhost:5000 > tests/app.log 2>&1 &
app=$!
trap 'kill -- -$stubs -$app 2>/dev/null || true' EXIT
for url in https://localhost:5001/Region/RegionContacts/GB http://localhost:5000/; do
    for i in $(seq 120); do curl -sfk -o /dev/null "$url" && break; sleep 1; done
done
cd tests
[ -d node_modules ] || npm ci --no-audit --no-fund
node --test --test-concurrency=1 "$@"
