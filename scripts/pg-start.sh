#!/usr/bin/env bash
# Starts a throw-away PostgreSQL cluster on 127.0.0.1:${PGPORT:-5432} (trust authentication, superuser postgres).
set -eu
PORT=${PGPORT:-5432}
DATA=${PELBETOR_PGDATA:-/tmp/pelbetor-pg}
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if pg_isready -q -h 127.0.0.1 -p "$PORT"; then exit 0; fi
if [ ! -f "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA"
  [ "$(id -u)" = 0 ] && chown postgres "$DATA"
  as_postgres initdb -D "$DATA" -A trust -U postgres -E UTF8 >/dev/null
fi
as_postgres pg_ctl -D "$DATA" -l "$DATA/server.log" -o "-p $PORT -h 127.0.0.1 -k /tmp" -w start >/dev/null
echo "PostgreSQL on 127.0.0.1:$PORT"
