#!/usr/bin/env python3
"""Stand-in (stubs/): the editor's online service on loopback, at the address the server reads as its
licence-service URL (EVSARIA_LICENCE_URL, or the one set by POST /api/licence/url).
- POST /activation (LicenceService.AskAsync): ALWAYS refuses, 403 {"activation": null, "message": ...};
  no activation code is ever made. Each request is noted in the journal, with the server's recovery_secret
  (what the editor keeps to compute a recovery unlock code for that installation).
- POST $EVSARIA_TRIAL_PATH (default /essai; TrialRegistrar.TickAsync) and POST /incidents (Incidents,
  EVSARIA_INCIDENTS_URL): accept a JSON object and keep it (one line appended to the journal), answer
  200 {"ok": true, ...}; anything else than a JSON object is refused (4xx, which stops the trial sender).
Usage: editeur.py --port N --journal FILE"""
import argparse, json, os, sys, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from standin_http import read_body, reply_json

REFUSAL = ("Ce service de licences de démonstration ne délivre aucune clé : activez par téléphone avec le code "
           "d’installation. / خدمة الرخص التجريبية هذه لا تمنح أي مفتاح: فعّل عبر الهاتف برمز التثبيت.")
lock = threading.Lock()


def trial_path():
    p = os.environ.get("EVSARIA_TRIAL_PATH") or "/essai"
    return p if p.startswith("/") else "/" + p


class Handler(BaseHTTPRequestHandler):
    reply = reply_json

    def keep(self, route, body):
        line = json.dumps({"recuLe": datetime.now(timezone.utc).isoformat(), "route": route,
                           "de": self.client_address[0], "corps": body}, ensure_ascii=False)
        with lock, open(self.server.journal, "a", encoding="utf-8") as f:
            f.write(line + "\n")

    def do_POST(self):
        path = self.path.split("?", 1)[0].rstrip("/") or "/"
        raw = read_body(self)
        try:
            body = json.loads(raw or b"null")
        except ValueError:
            return self.reply(400, {"message": "Corps JSON attendu. / يلزم محتوى JSON."})
        if path == "/activation":
            self.keep(path, body)
            return self.reply(403, {"activation": None, "message": REFUSAL})
        if path in (trial_path(), "/incidents"):
            if not isinstance(body, dict):
                return self.reply(422, {"message": "Objet JSON attendu. / يلزم كائن JSON."})
            self.keep(path, body)
            return self.reply(200, {"ok": True, "recu": datetime.now(timezone.utc).isoformat()})
        self.reply(404, {"message": "Route inconnue : " + path})

    def log_message(self, fmt, *args):
        sys.stderr.write("editeur: " + (fmt % args) + "\n")


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, required=True)
    a.add_argument("--journal", required=True)
    o = a.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    srv.journal = o.journal
    srv.serve_forever()
