#!/usr/bin/env python3
"""Stand-in (stubs/): the editor's update feed that Updater reads (EVSARIA_UPDATE_FEED, or the address set
by POST /api/mises-a-jour/source). Serves a folder on loopback:
- GET /manifest.json: the publication sheet, made on each request from the folder's real files:
  {"version": <content of VERSION>, "publieLe": ..., "fichiers": [{"nom", "taille", "sha256", "url"}]}
  (the same nom/taille/sha256 fields as the poste's offer, mises-a-jour/poste.json);
- GET /fichiers/<nom>: the file itself.
To publish a version: put the files in the folder and write the version number into VERSION.
Usage: flux-maj.py --port N --dossier DIR"""
import argparse, hashlib, json, os, sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote


class Handler(BaseHTTPRequestHandler):
    def send(self, status, data, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def manifest(self):
        d = self.server.dossier
        version_file = os.path.join(d, "VERSION")
        if not os.path.isfile(version_file):
            return None
        files = []
        for name in sorted(os.listdir(d)):
            p = os.path.join(d, name)
            if name == "VERSION" or name.startswith(".") or not os.path.isfile(p):
                continue
            h = hashlib.sha256()
            with open(p, "rb") as f:
                for block in iter(lambda: f.read(1 << 20), b""):
                    h.update(block)
            files.append({"nom": name, "taille": os.path.getsize(p), "sha256": h.hexdigest(),
                          "url": f"http://127.0.0.1:{self.server.server_port}/fichiers/{quote(name)}"})
        with open(version_file, encoding="utf-8") as f:
            version = f.read().strip()
        published = datetime.fromtimestamp(os.path.getmtime(version_file), timezone.utc).isoformat()
        return {"version": version, "publieLe": published, "fichiers": files}

    def do_GET(self):
        path = unquote(self.path.split("?", 1)[0])
        if path in ("/", "/manifest.json"):
            m = self.manifest()
            if m is None:
                return self.send(404, b'{"message":"Aucune version publiee (fichier VERSION absent)."}', "application/json")
            return self.send(200, json.dumps(m, ensure_ascii=False).encode(), "application/json; charset=utf-8")
        if path.startswith("/fichiers/"):
            name = os.path.basename(path[len("/fichiers/"):])
            p = os.path.join(self.server.dossier, name)
            if name and name != "VERSION" and not name.startswith(".") and os.path.isfile(p):
                with open(p, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"introuvable\n", "text/plain")

    do_HEAD = do_GET

    def log_message(self, fmt, *args):
        sys.stderr.write("flux-maj: " + (fmt % args) + "\n")


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, required=True)
    a.add_argument("--dossier", required=True)
    o = a.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    srv.dossier = o.dossier
    srv.serve_forever()
