#!/usr/bin/env bash
# Stand-in (stubs/): the PostgreSQL that Evsaria's installer would ship (17), played here by Debian's
# PostgreSQL 15 on loopback. Makes (once) a cluster in .run/pg through stubs/pg/initdb (which adds the
# pg_c_utf8 collation), starts it on 127.0.0.1:${EVSARIA_PG_PORT:-55433}, and prints the settings to
# export: EVSARIA_PG_BIN (a folder of PostgreSQL's programs with the initdb wrapper),
# EVSARIA_ADMIN_CONNECTION and EVSARIA_PG_VERSION_TEST=170000 (the code's own version override).
# Usage: eval "$(stubs/pg/start.sh)"      stop: stubs/pg/start.sh stop
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
run=${EVSARIA_RUN_DIR:-$top/.run}
port=${EVSARIA_PG_PORT:-55433}
real=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
pgbin=$run/pgbin; data=$run/pg
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ "${1:-}" = stop ]; then as_pg "$real/pg_ctl" -D "$data" -m fast stop; exit 0; fi
mkdir -p "$pgbin"
for f in "$real"/*; do ln -sf "$f" "$pgbin/$(basename "$f")"; done
ln -sf "$here/initdb" "$pgbin/initdb"
[ "$(id -u)" = 0 ] && chown postgres "$run" 2>/dev/null || true
if [ ! -f "$data/PG_VERSION" ]; then
  mkdir -p "$data"; [ "$(id -u)" = 0 ] && chown postgres "$data"
  pw=$(mktemp); echo "${EVSARIA_PG_SUPERPASS:-evsaria}" > "$pw"; chmod 644 "$pw"
  as_pg "$pgbin/initdb" -D "$data" -U postgres --auth=scram-sha-256 --pwfile="$pw" -E UTF8 --locale=C >&2
  rm -f "$pw"
fi
if ! as_pg "$real/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_pg "$real/pg_ctl" -D "$data" -w -l "$data/server.log" \
    -o "-c listen_addresses=127.0.0.1 -c port=$port -c unix_socket_directories=/tmp" start >&2
fi
echo "export EVSARIA_PG_BIN='$pgbin'"
echo "export EVSARIA_ADMIN_CONNECTION='Host=127.0.0.1;Port=$port;Username=postgres;Password=${EVSARIA_PG_SUPERPASS:-evsaria};Database=postgres'"
echo "export EVSARIA_PG_VERSION_TEST=170000"
echo "export EVSARIA_PG_PORT=$port"
