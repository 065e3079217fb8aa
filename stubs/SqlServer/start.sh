#!/usr/bin/env bash
# Starts the SQL Server stand-in: PostgreSQL 15, the role the stand-in signs in with, the setup
# every database needs, then the stand-in itself in the background on 127.0.0.1:${PORT:-1433}.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-1433}

pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }
for _ in $(seq 30); do as_postgres psql -qAtc 'select 1' >/dev/null 2>&1 && break; sleep 1; done
as_postgres psql -qAt -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE standin LOGIN SUPERUSER PASSWORD ''standin''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'standin')
\gexec
SQL
export PGOPTIONS=--client-min-messages=warning
for db in template1 postgres; do as_postgres psql -q -v ON_ERROR_STOP=1 -d "$db" -f - < "$here/setup.sql" >/dev/null; done

dotnet build "$here/SqlServer.csproj" -c Release -o "$here/bin/out" -nologo -v q >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
    nohup dotnet "$here/bin/out/SqlServerStandIn.dll" "$port" >"${STANDIN_LOG:-/tmp/sqlserver-stand-in.log}" 2>&1 &
fi
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && exit 0; sleep 0.5; done
echo "the SQL Server stand-in did not start; see ${STANDIN_LOG:-/tmp/sqlserver-stand-in.log}" >&2
exit 1
