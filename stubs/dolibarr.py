#!/usr/bin/env python3
"""Stand-in (stubs/): the Dolibarr ERP's habillement service on loopback, at the address the server reads as
EVSARIA_DOLIBARR_URL (001 DolibarrHabillement, the draft service of Commerce.HaSaleIntents). It keeps what it is given in a
JSON file (--etat) and answers from it:
- POST /mono-model {saleId, shopCode, productRef, unitPriceTtc, identity}: the mono-model web draft of a sale
  (a new sale id when saleId is blank); one model line per identity, its ref and price replaced on each save;
  a draft stays on its shop (409 for another). Answers {saleId, lines}.
- POST /sale-orders {reservationId, reservationToken, clientReference, parameters}: the sale order of a reserved
  delivery, numbered CO0001…; the same reservation again gives back its order, with another token 409.
- POST /sale-intents {saleId, intentSha256}: the sale draft of a POS intent, numbered BR0001…; the same intent
  again gives back its draft, another intent for the same sale 409.
Refusals are {code, message}. Usage: dolibarr.py --port N --etat FILE"""
import argparse, json, os, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from standin_http import read_body, reply_json

lock = threading.Lock()


def refuse(status, code, message):
    raise Refusal(status, {"code": code, "message": message})


class Refusal(Exception):
    def __init__(self, status, body):
        self.status, self.body = status, body


def mono_model(state, b):
    sale = (b.get("saleId") or "").strip()
    if sale:
        try:
            sale = str(uuid.UUID(sale))
        except ValueError:
            refuse(422, "INVALID_SALE", f"Vente inconnue : {sale}")
    else:
        sale = str(uuid.uuid4())
    if not b.get("productRef") or not b.get("shopCode") or not b.get("identity"):
        refuse(422, "INVALID_REQUEST", "Produit, boutique et identité requis.")
    draft = state["drafts"].setdefault(sale, {"shopCode": b["shopCode"], "lines": {}})
    if draft["shopCode"] != b["shopCode"]:
        refuse(409, "OTHER_SHOP", f"Le brouillon {sale} appartient à la boutique {draft['shopCode']}.")
    draft["lines"][b["identity"]] = {"productRef": b["productRef"], "unitPriceTtc": b["unitPriceTtc"], "active": False}
    return {"saleId": sale, "lines": len(draft["lines"])}


def numbered(table, prefix, key, fingerprint, b, what):
    if key in table:
        if table[key]["fingerprint"] != fingerprint:
            refuse(409, "CONFLICT", f"{what} {key} existe déjà avec d’autres valeurs ({table[key]['number']}).")
        return table[key]
    table[key] = {"number": f"{prefix}{len(table) + 1:04d}", "fingerprint": fingerprint, "request": b}
    return table[key]


def sale_order(state, b):
    if not b.get("reservationId") or not b.get("reservationToken"):
        refuse(422, "INVALID_REQUEST", "Réservation et jeton requis.")
    o = numbered(state["orders"], "CO", b["reservationId"], b["reservationToken"], b, "La réservation")
    return {"number": o["number"], "clientReference": o["request"].get("clientReference")}


def sale_intent(state, b):
    if not b.get("saleId") or not b.get("intentSha256"):
        refuse(422, "INVALID_REQUEST", "Vente et empreinte requises.")
    d = numbered(state["intents"], "BR", b["saleId"], b["intentSha256"], b, "L’intention de la vente")
    return {"number": d["number"]}


ROUTES = {"/mono-model": mono_model, "/sale-orders": sale_order, "/sale-intents": sale_intent}


class Handler(BaseHTTPRequestHandler):
    reply = reply_json

    def do_POST(self):
        route = ROUTES.get(self.path.split("?", 1)[0].rstrip("/"))
        raw = read_body(self)
        if route is None:
            return self.reply(404, {"code": "NOT_FOUND", "message": "Route inconnue : " + self.path})
        try:
            body = json.loads(raw or b"null")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.reply(400, {"code": "INVALID_REQUEST", "message": "Objet JSON attendu."})
        with lock:
            state = load(self.server.etat)
            try:
                answer = route(state, body)
            except Refusal as r:
                return self.reply(r.status, r.body)
            with open(self.server.etat + ".tmp", "w", encoding="utf-8") as f:
                json.dump(state, f, ensure_ascii=False)
            os.replace(self.server.etat + ".tmp", self.server.etat)
        self.reply(200, answer)

    def log_message(self, fmt, *args):
        sys.stderr.write("dolibarr: " + (fmt % args) + "\n")


def load(path):
    state = {"drafts": {}, "orders": {}, "intents": {}}
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            state.update(json.load(f))
    return state


if __name__ == "__main__":
    a = argparse.ArgumentParser()
    a.add_argument("--port", type=int, required=True)
    a.add_argument("--etat", required=True)
    o = a.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    srv.etat = o.etat
    srv.serve_forever()
