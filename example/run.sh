#!/usr/bin/env bash
# Builds everything, starts the DocuSign and SQL Server stand-ins in the background on the ports
# that example/App.config names, and runs the example on its inputs file and PDF.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build DocuSignConnector.sln -v q -nologo
mono stubs/DocuSignService/bin/Debug/net48/DocuSignService.exe http://127.0.0.1:8080/ ann@example.com secret key-1 &
docusign=$!
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 51433 &
sql=$!
trap 'kill $docusign $sql 2>/dev/null' EXIT
for port in 8080 51433; do
  for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
mono example/bin/Debug/net48/Example.exe example/inputs.txt example/agreement.pdf
