#!/usr/bin/env bash
# Construye la solución completa y ejecuta todas las pruebas (PostgreSQL 15 local para las de nube).
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! pg_lsclusters -h | grep -q '^15 main'; then
    pg_createcluster 15 main >/dev/null
fi
if ! pg_lsclusters -h | awk '$1 == 15 && $2 == "main" { print $4 }' | grep -q online; then
    pg_ctlcluster 15 main start
fi

export EVVITRA_TEST_CONNECTION="${EVVITRA_TEST_CONNECTION:-Host=localhost;Port=5432;Database=evvitra_test;Username=evvitra_test;Password=evvitra_test}"
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'evvitra_test'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE evvitra_test LOGIN CREATEDB PASSWORD 'evvitra_test'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'evvitra_test'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE DATABASE evvitra_test OWNER evvitra_test\""

dotnet build Evvitra.slnx
dotnet test Evvitra.slnx --no-build
