#!/usr/bin/env bash
# Builds the library, its example and the stand-in license server, starts the stand-in over HTTPS,
# and runs all the tests against it.
set -euo pipefail
cd "$(dirname "$0")"
port="${LICENSE_SERVER_PORT:-7443}"

# On Linux --trust exits 4 because the OS store is left alone; .NET clients trust the certificate all the same.
dotnet dev-certs https --trust || [ $? -eq 4 ]
dotnet build tests
dotnet build examples/LicenseExample
dotnet build stubs/LicenseServer

dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll --urls "https://localhost:$port" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 60); do
  (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null && break
  kill -0 $server && sleep 1
done

PELSADEX_LICENSE_SERVER="https://localhost:$port/" dotnet test tests --no-build
