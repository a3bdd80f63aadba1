#!/usr/bin/env bash
# Builds the solution, starts the stand-ins and the web service (scripts/start.sh), runs every
# test, then stops what it started.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
dotnet build MPKISigning.sln
log="${TMPDIR:-/tmp}/mpki-start.log"
bash scripts/start.sh >"$log" 2>&1 &
started=$!
trap 'kill $started 2>/dev/null; wait $started 2>/dev/null || true' EXIT
for i in $(seq 1 120); do
    curl -s -o /dev/null -w '%{http_code}' 'http://127.0.0.1:8080/VerifyPDF.asmx?wsdl' | grep -q 200 && break
    sleep 1
done
export MONO_IOMAP=all
dotnet test tests/MPKISigning.Tests --no-build
