#!/usr/bin/env bash
# Runs a command beside the SQL Server stand-in: starts PostgreSQL, loads schema.sql into a fresh
# database, builds and starts the stand-in (settings in SqlServerStandIn/settings.json), runs the
# command and stops the stand-in again, keeping the command's exit code.
set -euo pipefail
cd "$(dirname "$0")"
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS norvivia WITH (FORCE);
DROP ROLE IF EXISTS norvivia;
CREATE ROLE norvivia LOGIN PASSWORD 'norvivia';
CREATE DATABASE norvivia OWNER norvivia;
SQL
PGPASSWORD=norvivia psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U norvivia -d norvivia -f schema.sql
dotnet build SqlServerStandIn -c Release -o SqlServerStandIn/bin/out -v quiet -nologo -clp:NoSummary
log=$(mktemp)
dotnet SqlServerStandIn/bin/out/SqlServerStandIn.dll >"$log" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null || true; rm -f "$log"' EXIT
for _ in $(seq 100); do grep -q listening "$log" && break; sleep 0.1; done
grep listening "$log" || { cat "$log"; exit 1; }
cd ..
"$@"
