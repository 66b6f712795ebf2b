#!/usr/bin/env bash
# Builds everything, starts the stand-in stubs/StandIn and points the program at it, then runs
# either the server in its output folder (bash stubs/start.sh SERVERID) or the tests
# (bash stubs/start.sh test). The stand-in is stopped when this ends.
set -e
cd "$(dirname "$0")/.."
dotnet build alneVan.slnx -nologo -v q
setsid dotnet stubs/StandIn/bin/Debug/net10.0/StandIn.dll &
standin=$!
trap 'kill $standin' EXIT
export PUBSUB_EMULATOR_HOST=localhost:8085 BINANCE_URL=http://localhost:8086 TELE_URL=http://localhost:8086
until curl -s localhost:8086/fapi/v1/time >/dev/null; do sleep 0.2; done
if [ "$1" = test ]; then
  dotnet test alneVan.slnx --no-build
else
  # Ctrl-C reaches the server alone; it sends its stop status before the stand-in is stopped.
  cd src/bin/Debug/net10.0 && dotnet alneVan.dll "$@"
fi
