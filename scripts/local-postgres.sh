#!/usr/bin/env bash
# Creates once, then starts, the local PostgreSQL 15 cluster the program expects:
# 127.0.0.1:5433, database dorlera, role garvilio_app (password change_me, superuser so that
# a restore and the tests' own databases can be created). Idempotent; as root the server runs
# as the postgres user.
set -euo pipefail
BIN=${PG_BIN:-$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)}
PORT=5433
if [ "$(id -u)" = 0 ]; then
  DATA=${GARVILIO_PGDATA:-/var/lib/postgresql/garvilio-$PORT}
  as_pg() { runuser -u postgres -- "$@"; }
else
  DATA=${GARVILIO_PGDATA:-$HOME/.garvilio-pg-$PORT}
  as_pg() { "$@"; }
fi
if [ ! -s "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA"
  [ "$(id -u)" = 0 ] && chown postgres:postgres "$DATA"
  pw=$(mktemp); echo change_me > "$pw"; chmod 644 "$pw"
  as_pg "$BIN/initdb" -D "$DATA" -U garvilio_app --pwfile="$pw" -A scram-sha-256 -E UTF8 --locale=C.UTF-8 >/dev/null
  rm -f "$pw"
fi
if ! as_pg "$BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
  as_pg "$BIN/pg_ctl" -D "$DATA" -l "$DATA/server.log" -w \
    -o "-p $PORT -c listen_addresses=127.0.0.1 -c unix_socket_directories=/tmp" start >/dev/null
fi
export PGPASSWORD=change_me
if ! "$BIN/psql" -h 127.0.0.1 -p $PORT -U garvilio_app -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'dorlera'" | grep -q 1; then
  "$BIN/createdb" -h 127.0.0.1 -p $PORT -U garvilio_app dorlera
fi
echo "PostgreSQL ready on 127.0.0.1:$PORT (database dorlera, user garvilio_app)"
