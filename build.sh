#!/bin/sh
# Installiert, was fehlt (Debian: mono-devel, postgresql, python3-pyftpdlib), startet eine Wegwerf-PostgreSQL
# auf 127.0.0.1:55432, baut die ganze Suite und fuehrt die Tests aus.
set -e
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel postgresql python3-pyftpdlib
fi

PGBIN=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | tail -1)")
PGDATA=/tmp/y42-pg
als_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if ! als_postgres "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
    rm -rf "$PGDATA"
    mkdir -p "$PGDATA"
    [ "$(id -u)" = 0 ] && chown postgres "$PGDATA"
    als_postgres "$PGBIN/initdb" -D "$PGDATA" -U postgres -A trust >/dev/null
    als_postgres "$PGBIN/pg_ctl" -D "$PGDATA" -o "-p 55432 -k /tmp -c listen_addresses=127.0.0.1" -l "$PGDATA/log" -w start
fi
export Y42_TEST_PG="Host=127.0.0.1;Port=55432;Username=postgres"

dotnet build zaltetix.sln
dotnet test tests/Tests.csproj
