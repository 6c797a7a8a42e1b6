#!/usr/bin/env bash
# Stand-in (stubs/): starts on loopback the stand-ins for the outside services (the editor's licence,
# trial and incident service, the remote-access registration service, the update feed, an SMTP server),
# and prints the settings that point the server at them, with those of cloudflared and the old app's
# exporter (programs the server starts itself). PostgreSQL is apart: stubs/pg/start.sh.
# State and logs go to .run/stubs.
# Usage: eval "$(stubs/start.sh)"      stop: stubs/start.sh stop
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/.." && pwd)
run=${EVSARIA_RUN_DIR:-$top/.run}/stubs
editeur=${EVSARIA_STUB_EDITEUR_PORT:-55441}
distant=${EVSARIA_STUB_REMOTE_SERVICE_PORT:-55442}
flux=${EVSARIA_STUB_FEED_PORT:-55443}
smtp=${EVSARIA_STUB_SMTP_PORT:-55425}
remote=${EVSARIA_REMOTE_PORT:-5171}
mkdir -p "$run"

if [ "${1:-}" = stop ]; then
  for f in "$run"/*.pid; do
    [ -e "$f" ] || continue
    pid=$(cat "$f"); kill "$pid" 2>/dev/null || true; rm -f "$f"
  done
  exit 0
fi

# start NAME PORT COMMAND...: once (kept while its pid is alive, restarted if its command changed, e.g. the
# remote-access stand-in for another EVSARIA_REMOTE_PORT), waits until the port answers.
start() {
  local name=$1 port=$2 pid; shift 2
  if [ -f "$run/$name.pid" ] && pid=$(cat "$run/$name.pid") && kill -0 "$pid" 2>/dev/null; then
    [ "$(cat "$run/$name.cmd" 2>/dev/null)" = "$*" ] && return
    kill "$pid"; for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
  echo "$*" > "$run/$name.cmd"
  setsid "$@" </dev/null >>"$run/$name.log" 2>&1 &
  echo $! > "$run/$name.pid"
  for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return
    kill -0 "$(cat "$run/$name.pid")" 2>/dev/null || break
    sleep 0.1
  done
  echo "stubs: $name did not start on 127.0.0.1:$port (see $run/$name.log)" >&2; exit 1
}

mkdir -p "$run/flux-maj" "$run/courriels" "$run/reprise"
# The feed publishes, until told otherwise, the version the server already is (nothing to update).
[ -f "$run/flux-maj/VERSION" ] || sed -n 's/.*CurrentVersion = "\([^"]*\)".*/\1/p' \
  "$top/001_Evsaria/src/Evsaria/Server/Updater.cs" > "$run/flux-maj/VERSION"
start editeur "$editeur" python3 "$here/editeur.py" --port "$editeur" --journal "$run/editeur.jsonl"
start acces-distant "$distant" python3 "$here/acces-distant.py" --port "$distant" --registre "$run/tunnels.json" --service-port "$remote"
start flux-maj "$flux" python3 "$here/flux-maj.py" --port "$flux" --dossier "$run/flux-maj"
start smtp "$smtp" python3 "$here/smtp.py" --port "$smtp" --dossier "$run/courriels"
start dolibarr "${EVSARIA_STUB_DOLIBARR_PORT:-55444}" python3 "$here/dolibarr.py" --port "${EVSARIA_STUB_DOLIBARR_PORT:-55444}" --etat "$run/dolibarr.json"


echo "export EVSARIA_LICENCE_URL='http://127.0.0.1:$editeur'"
echo "export EVSARIA_TRIAL_PATH='/essai'"
echo "export EVSARIA_INCIDENTS_URL='http://127.0.0.1:$editeur'"
echo "export EVSARIA_REMOTE_SERVICE='http://127.0.0.1:$distant/acces-distant'"
echo "export EVSARIA_REMOTE_PORT=$remote"
echo "export EVSARIA_STUB_TUNNELS='$run/tunnels.json'"
echo "export EVSARIA_CLOUDFLARED='$here/cloudflared/cloudflared'"
echo "export EVSARIA_UPDATE_FEED='http://127.0.0.1:$flux/manifest.json'"
echo "export EVSARIA_REPRISE_EXPORTER='$here/exportateur-windev/ExportEvsariaNG.exe'"
echo "export EVSARIA_REPRISE_RECHERCHE='$here/ancien'"
echo "export EVSARIA_REPRISE_TRAVAIL='$run/reprise'"
echo "export EVSARIA_STUB_SMTP_PORT=$smtp"
echo "export EVSARIA_DOLIBARR_URL='http://127.0.0.1:${EVSARIA_STUB_DOLIBARR_PORT:-55444}'"
echo "# E-mail: POST /api/email/reglages {\"host\":\"127.0.0.1\",\"port\":$smtp,\"ssl\":false,\"from\":\"magasin@evsaria.localhost\"}; messages land in $run/courriels"
