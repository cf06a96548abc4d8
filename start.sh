#!/usr/bin/env bash
# Starts the SolsaVia API replacement in the background and runs the TeeBooking app on the stand-in device.
# Arguments go to the device (e.g. --data <folder> for a device with its own storage).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build SolsaVia.sln -v q -nologo
dotnet run --no-build --project stubs/SolsaViaApi > /tmp/solsavia-api.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT

for _ in $(seq 1 60); do
    kill -0 $server 2>/dev/null || { cat /tmp/solsavia-api.log; exit 1; }
    curl -s -o /dev/null https://localhost:5443/ && break
    sleep 0.5
done

dotnet run --no-build --project stubs/Device -- "$@"
