#!/usr/bin/env bash
# Starts the Evsaria server on this machine: the PostgreSQL stand-in and the outside-service stand-ins
# (stubs/), the two lab databases of dossier 1, their schema through the server's own --init-* flags
# (Installation.Inits, run once), then the server on http://127.0.0.1:${EVSARIA_LOCAL_PORT:-5163},
# with what an installed server has: the built-in backup, its copies in .run/sauvegardes.
set -euo pipefail
cd "$(dirname "$0")"
eval "$(stubs/pg/start.sh)"
eval "$(stubs/start.sh)"
db=evsaria_ng_lab_l1d_draftsync_magasin
base="Host=127.0.0.1;Port=$EVSARIA_PG_PORT;Username=postgres;Password=${EVSARIA_PG_SUPERPASS:-evsaria}"
export EVSARIA_CONNECTION="$base;Database=$db" EVSARIA_DOCUMENTS_CONNECTION="$base;Database=${db}_docs"
export EVSARIA_KEY_DIRECTORY=${EVSARIA_KEY_DIRECTORY:-$PWD/.run/cles}
export EVSARIA_BACKUP_BUILTIN=${EVSARIA_BACKUP_BUILTIN:-1} EVSARIA_BACKUP_DIR=${EVSARIA_BACKUP_DIR:-$PWD/.run/sauvegardes}
mkdir -p "$EVSARIA_KEY_DIRECTORY"
for d in "$db" "${db}_docs"; do
  PGPASSWORD=${EVSARIA_PG_SUPERPASS:-evsaria} psql -qAt -h 127.0.0.1 -p "$EVSARIA_PG_PORT" -U postgres -d postgres \
    -c "SELECT 1 FROM pg_database WHERE datname = '$d'" | grep -q 1 ||
    PGPASSWORD=${EVSARIA_PG_SUPERPASS:-evsaria} createdb -h 127.0.0.1 -p "$EVSARIA_PG_PORT" -U postgres "$d"
done
dotnet build 001_Evsaria/Evsaria.csproj -nologo -v:q >&2
server=001_Evsaria/bin/Debug/net10.0/Evsaria.dll
if [ ! -f .run/schema-installe ]; then
  for flag in $(sed -n '/string\[\] Inits = \[/,/\];/p' 001_Evsaria/src/Evsaria/Server/Installation.cs | grep -o -- '--init-[a-z-]*'); do
    dotnet "$server" "$flag" >&2
  done
  touch .run/schema-installe
fi
exec dotnet "$server" "$@"
