#!/usr/bin/env bash
# Installs what the build needs, builds the solution, starts the stand-in server on loopback with a
# fresh user-data folder, runs every test, and stops the server.
set -euo pipefail
cd "$(dirname "$0")"

(cd stubs/server && npm ci --no-audit --no-fund)
dotnet build QuariTia.slnx

export STUB_PORT="${STUB_PORT:-5080}"
export STUB_TOKEN_TTL_S="${STUB_TOKEN_TTL_S:-8}"
export QUARITIA_SERVER_URL="http://127.0.0.1:${STUB_PORT}"
export XDG_CONFIG_HOME="$(mktemp -d)"
node stubs/server/server.js &
server=$!
trap 'kill "$server" 2>/dev/null || true; rm -rf "$XDG_CONFIG_HOME"' EXIT
for _ in $(seq 50); do
  curl -fs -o /dev/null -X POST "$QUARITIA_SERVER_URL/api/auth/challenge" && break
  sleep 0.2
done

dotnet test tests/QuariTia.Tests --no-build
