"""Stand-in for the sign-in and account server behind apiUrl in src/api_config.json.

It answers the calls that src/Services/Auth.cs and src/Services/JournalSync.cs make: sign-in,
account status, the phone check, the journal link and the journal upload. State is kept in memory
for one account, whose email is the first argument (python3 stubs/api/server.py [email]).

The subscription in the status is a licence answer, so this stand-in always refuses it: active is
always false, and nothing here changes that.

The sign-in code from Google is taken as given. The phone code is printed on this console instead
of being texted.
"""
import html
import json
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import urlsplit

CONFIG = Path(__file__).resolve().parents[2] / "src" / "api_config.json"
EMAIL = sys.argv[1] if len(sys.argv) > 1 else "trader@example.com"
PRICE_USD = 10.0          # a stand-in price for the subscribe cover
CODE_SECONDS = 600        # the phone dialog says a code expires in 10 minutes

lock = threading.Lock()
tokens = set()
links = set()
phone = {"number": None, "code": None, "sent_at": 0.0, "verified": False, "skipped": False}
accounts = {}             # account_id -> {"key", "details", "trades" (position_id -> trade), "cash"}


def config_port():
    try:
        return urlsplit(json.loads(CONFIG.read_text())["apiUrl"]).port or 8787
    except (OSError, ValueError, KeyError):
        return 8787


PORT = config_port()


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def status(version):
    done = phone["verified"] or phone["skipped"]
    return {
        "email": EMAIL,
        "subscription": {"active": False, "price_usd": PRICE_USD},
        "app": {"update_required": False, "update_available": False, "latest_version": version,
                "notes": "", "download_url": ""},
        "required": not done,
        "has_phone": phone["number"] is not None,
        "phone": phone["number"],
        "can_skip": not done,
    }


def synced_until(account):
    return max((t["closed_at"] for t in account["trades"].values()), default=0)


def is_trade(t):
    return (isinstance(t, dict) and type(t.get("position_id")) is int
            and type(t.get("closed_at")) in (int, float))


def sign_in(body, version):
    if not isinstance(body.get("code"), str) or not body["code"]:
        raise Refused(422, "The sign-in code is missing.")
    token = secrets.token_urlsafe(32)
    tokens.add(token)
    return {"token": token, "status": status(version)}


def send_code(body):
    number = body.get("phone") or phone["number"]
    if not isinstance(number, str):
        raise Refused(422, "Enter your phone number.")
    number = re.sub(r"[\s-]", "", number)
    if not re.fullmatch(r"\+\d{8,15}", number):
        raise Refused(422, "Enter the number with its country code, e.g. +44 7700 900123.")
    phone.update(number=number, code=f"{secrets.randbelow(10 ** 6):06d}", sent_at=time.time())
    print(f"Phone code for {phone['number']}: {phone['code']}", flush=True)
    return {"phone": phone["number"]}


def verify_code(body):
    if phone["code"] is None or time.time() - phone["sent_at"] > CODE_SECONDS:
        raise Refused(422, "No code is waiting, or it has expired. Send a new one.")
    if body.get("code") != phone["code"]:
        raise Refused(422, "That code is not right.")
    phone.update(code=None, verified=True)
    return {}


def skip_check():
    if phone["verified"] or phone["skipped"]:
        raise Refused(422, "The phone check can't be postponed now.")
    phone["skipped"] = True
    return {}


def web_link():
    link = secrets.token_urlsafe(24)
    links.add(link)
    return {"url": f"http://127.0.0.1:{PORT}/web/{link}"}


def link_account(body):
    if not body.get("server") or not isinstance(body.get("login"), int):
        raise Refused(422, "The account needs a server and a login.")
    key = (body["server"], body["login"])
    account_id = next((i for i, a in accounts.items() if a["key"] == key), len(accounts) + 1)
    account = accounts.setdefault(account_id, {"key": key, "trades": {}, "cash": []})
    account["details"] = body
    return {"account_id": account_id, "synced_until": synced_until(account)}


def upload(account_id, body):
    account = accounts.get(account_id)
    if account is None:
        raise Refused(404, "No such journal account.")
    trades, cash = body.get("trades"), body.get("cash", [])
    if not isinstance(trades, list) or not all(map(is_trade, trades)) or not isinstance(cash, list):
        raise Refused(422, "The batch must hold a list of trades, each with position_id and closed_at.")
    new = [t for t in trades if t["position_id"] not in account["trades"]]
    for t in new:
        account["trades"][t["position_id"]] = t
    account["cash"] += [c for c in cash if c not in account["cash"]]
    return {"stored": len(new), "synced_until": synced_until(account)}


def web_page(link):
    if link not in links:
        return 403, "<p>This link is unknown or has been used. Open the journal again from the app.</p>"
    links.discard(link)
    rows = "".join(f"<tr><td>{html.escape(a['key'][0])}</td><td>{a['key'][1]}</td><td>{len(a['trades'])}</td>"
                   f"<td>{len(a['cash'])}</td></tr>" for a in accounts.values())
    return 200, (f"<h2>Journal of {html.escape(EMAIL)}</h2><p>Subscription: not active (subscriptions are not sold"
                 " here).</p><table border=1><tr><th>Server</th><th>Login</th><th>Trades</th>"
                 f"<th>Cash entries</th></tr>{rows}</table>")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")

    def handle_call(self, method):
        path = urlsplit(self.path).path   # the query (GET /api/status?sign_in=1) changes nothing
        try:
            body = self.body() if method == "POST" else {}
            with lock:
                if path.startswith("/web/") and method == "GET":
                    code, page = web_page(path[len("/web/"):])
                    return self.answer(code, f"<!doctype html><title>Journal</title>{page}", "text/html")
                data = self.route(method, path, body)
        except Refused as e:
            return self.answer(e.status, {"message": str(e)})
        self.answer(200, data)

    def route(self, method, path, body):
        version = self.headers.get("X-App-Version", "0.0.0")
        if (method, path) == ("GET", "/up"):
            return {}
        if (method, path) == ("POST", "/api/auth/google"):
            return sign_in(body, version)
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if token not in tokens:
            raise Refused(401, "Unauthenticated.")
        if (method, path) == ("GET", "/api/status"):
            return status(version)
        if (method, path) == ("POST", "/api/phone/send"):
            return send_code(body)
        if (method, path) == ("POST", "/api/phone/verify"):
            return verify_code(body)
        if (method, path) == ("POST", "/api/phone/skip"):
            return skip_check()
        if (method, path) == ("POST", "/api/auth/web-link"):
            return web_link()
        if (method, path) == ("POST", "/api/auth/logout"):
            tokens.discard(token)
            return {}
        if (method, path) == ("POST", "/api/journal/accounts"):
            return link_account(body)
        trades = re.fullmatch(r"/api/journal/accounts/(\d+)/trades", path)
        if method == "POST" and trades:
            return upload(int(trades.group(1)), body)
        raise Refused(404, "Not found.")

    def body(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":   # how JsonContent is sent
            while size := int(self.rfile.readline().split(b";")[0], 16):
                raw += self.rfile.read(size + 2)[:-2]
            self.rfile.readline()
        try:
            data = json.loads(raw) if raw else {}
        except ValueError:
            raise Refused(400, "The request body is not JSON.")
        if not isinstance(data, dict):
            raise Refused(422, "The request body must be a JSON object.")
        return data

    def answer(self, code, data, kind="application/json"):
        raw = (data if isinstance(data, str) else json.dumps(data)).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


if __name__ == "__main__":
    print(f"Account server stand-in for {EMAIL} on http://127.0.0.1:{PORT}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
