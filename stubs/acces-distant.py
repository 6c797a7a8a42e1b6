#!/usr/bin/env python3
"""Stand-in (stubs/): the remote-access registration service (EVSARIA_REMOTE_SERVICE), with the tunnel
registry that Cloudflare would hold. POST {installCode, licenceCode, cleAppariement, nom} (the server's
/acces-distant/auto) creates or renews the installation's tunnel and answers {jeton, adresse}: jeton is a
cloudflared token (base64url JSON {a, t, s}), adresse the tunnel's hostname. The registry (JSON file,
shared with stubs/cloudflared/cloudflared) keeps per tunnel its secret, hostname, the local service it
serves (http://127.0.0.1:$EVSARIA_REMOTE_PORT) and a loopback "edge" port where the tunnel is reachable.
Refusals answer {code, message} (4xx), as the server reads them.
Usage: acces-distant.py --port N --registre FILE [--service-port 5171]"""
import argparse, base64, json, os, re, secrets, socket, sys, threading, unicodedata, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from standin_http import read_body, reply_json

lock = threading.Lock()
DOMAIN = "acces.evsaria.localhost"


def b64url(data):
    return base64.urlsafe_b64encode(data).decode().rstrip("=")


def slug(name):
    s = unicodedata.normalize("NFKD", name).encode("ascii", "ignore").decode().lower()
    return re.sub(r"[^a-z0-9]+", "-", s).strip("-")[:40].strip("-")


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def load(path):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def save(path, reg):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(reg, f, ensure_ascii=False, indent=1)
    os.replace(tmp, path)


class Handler(BaseHTTPRequestHandler):
    reply = reply_json

    def do_POST(self):
        try:
            body = json.loads(read_body(self) or b"null")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.reply(400, {"code": "REQUETE", "message": "Corps JSON attendu. / يلزم محتوى JSON."})
        install, key = (body.get("installCode") or "").strip(), (body.get("cleAppariement") or "").strip()
        if not install or not key:
            return self.reply(422, {"code": "REQUETE", "message": "Code d’installation et clé d’appairage obligatoires. / رمز التثبيت ومفتاح الإقران إلزاميان."})
        label = slug(body.get("nom") or "") or slug(install)
        host = f"{label}.{DOMAIN}"
        with lock:
            reg = load(self.server.registre)
            mine = next((t for t, r in reg.items() if r["installation"] == install), None)
            if any(r["hostname"] == host and t != mine for t, r in reg.items()):
                return self.reply(409, {"code": "NOM_PRIS", "message": f"L’adresse « {host} » est déjà prise : choisissez un autre nom. / هذا العنوان مأخوذ: اختر اسما آخر."})
            tunnel = mine or str(uuid.uuid4())
            old = reg.get(tunnel, {})
            reg[tunnel] = {"compte": old.get("compte") or secrets.token_hex(16), "secret": b64url(secrets.token_bytes(32)),
                           "hostname": host, "installation": install, "licence": body.get("licenceCode"),
                           "cleAppariement": key, "nom": body.get("nom"),
                           "service": f"http://127.0.0.1:{self.server.service_port}",
                           "edge": old.get("edge") or free_port(), "le": datetime.now(timezone.utc).isoformat()}
            save(self.server.registre, reg)
            r = reg[tunnel]
        token = b64url(json.dumps({"a": r["compte"], "t": tunnel, "s": r["secret"]}, separators=(",", ":")).encode())
        self.reply(200, {"jeton": token, "adresse": host})

    def log_message(self, fmt, *args):
        sys.stderr.write("acces-distant: " + (fmt % args) + "\n")


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, required=True)
    a.add_argument("--registre", required=True)
    a.add_argument("--service-port", type=int, default=int(os.environ.get("EVSARIA_REMOTE_PORT") or 5171))
    o = a.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    srv.registre, srv.service_port = o.registre, o.service_port
    srv.serve_forever()
