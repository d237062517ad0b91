#!/usr/bin/env bash
# Starts the game-services stand-in (stubs/GameServices) and the launcher against it: the launcher's
# HTTPS requests to the .example hosts go through the stand-in's proxy and trust its own CA.
# Run it under a display, or as: xvfb-run -s "-screen 0 1920x1080x24" stubs/run-launcher.sh
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${GAME_SERVICES_PORT:-18443}
state=$(mktemp -d)
pem="$state/game-services-ca.pem"

dotnet build "$root/stubs/GameServices" -v q -nologo
dotnet build "$root/src" -v q -nologo
dotnet "$root/stubs/GameServices/bin/Debug/net10.0/GameServices.dll" "$port" "$pem" "$root/stubs/GameServices/data" &
services=$!
trap 'kill $services 2>/dev/null; rm -rf "$state"' EXIT

for _ in $(seq 1 120); do
  [ -s "$pem" ] && break
  kill -0 $services 2>/dev/null || { echo "game services stand-in exited" >&2; exit 1; }
  sleep 0.5
done
[ -s "$pem" ] || { echo "game services stand-in did not start" >&2; exit 1; }

https_proxy="http://127.0.0.1:$port" SSL_CERT_FILE="$pem" dotnet run --no-build --project "$root/src" "$@"
