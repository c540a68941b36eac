#!/usr/bin/env python3
# Stand-in for the Elvovel shop server (the maker's other program, started by Start-Elvovel.ps1), for XPhone's
# "Sklep Elvovel": POST /api/login {password} -> session cookie, POST /api/import {Phones: [...]} -> {imported: N}
# (re-imported phones keep their price, noVNC address and publication), POST /api/logout; GET / (published phones)
# and /admin.html (log in, import a fleet file, set prices, noVNC addresses, publish). Phones are kept in DATA/shop.json.
# Usage: server.py [--port N] [--password P] [--data DIR]  (or XPHONE_SHOP_PORT / _PASSWORD / _DATA; port 8787)
import argparse, hmac, html, json, os, re, secrets
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import parse_qs

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=int(os.environ.get("XPHONE_SHOP_PORT", "8787")))
parser.add_argument("--password", default=os.environ.get("XPHONE_SHOP_PASSWORD", ""))
parser.add_argument("--data", default=os.environ.get("XPHONE_SHOP_DATA", "elvovel-data"))
args = parser.parse_args()
if len(args.password) < 12: parser.error("admin password of at least 12 characters required")
os.makedirs(args.data, exist_ok=True)
state_path = os.path.join(args.data, "shop.json")
sessions = set()
FIELDS = ("Id", "Name", "Kind", "Brand", "Profile", "RamMb", "StorageGb", "OSVariant")

def load():
    if not os.path.exists(state_path): return []
    with open(state_path, encoding="utf-8") as f: return json.load(f)["phones"]

def save(phones):
    with open(state_path + ".tmp", "w", encoding="utf-8") as f: json.dump({"phones": phones}, f, ensure_ascii=False, indent=1)
    os.replace(state_path + ".tmp", state_path)

def import_fleet(fleet):
    incoming = fleet.get("Phones") if isinstance(fleet, dict) else None
    if not isinstance(incoming, list) or not 0 < len(incoming) <= 500: raise ValueError("Phones: 1-500 phones expected")
    phones = {p["Id"]: p for p in load()}
    for item in incoming:
        if not isinstance(item, dict) or not re.fullmatch(r"[A-Za-z0-9_-]{1,64}", str(item.get("Id", ""))): raise ValueError("bad phone Id")
        phone = phones.setdefault(item["Id"], {"Price": None, "NoVncUrl": "", "Published": False})
        phone.update({k: item.get(k, "") for k in FIELDS})
    save(list(phones.values()))
    return len(incoming)

def page(title, body):
    return ("<!doctype html><meta charset=utf-8><title>%s</title><h1>%s</h1>%s" % (title, title, body)).encode()

class Handler(BaseHTTPRequestHandler):
    def session(self):
        cookie = re.search(r"elvovel_session=([0-9a-f]+)", self.headers.get("Cookie", ""))
        return cookie.group(1) if cookie and cookie.group(1) in sessions else None

    def reply(self, status, body, kind="application/json", cookie=None):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if cookie: self.send_header("Set-Cookie", "elvovel_session=%s; Path=/; HttpOnly; SameSite=Strict%s" % cookie)
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8")

    def login(self, password):
        if not isinstance(password, str) or not hmac.compare_digest(password.encode(), args.password.encode()): return None
        token = secrets.token_hex(16)
        sessions.add(token)
        return token

    def do_GET(self):
        if self.path == "/":
            rows = "".join("<li>%s · %s · %s zł</li>" % (html.escape(p["Name"]), html.escape(p["Profile"]), html.escape(str(p["Price"])))
                           for p in load() if p["Published"])
            self.reply(200, page("Sklep Elvovel", "<ul>%s</ul>" % rows if rows else "<p>Brak opublikowanych telefonów.</p>"), "text/html")
        elif self.path == "/admin.html": self.admin()
        else: self.reply(404, {"error": "not found"})

    def admin(self, cookie=None):
        if not (self.session() or cookie):
            form = "<form method=post><input type=password name=password> <button>Zaloguj</button></form>"
            return self.reply(200, page("Panel administratora Elvovel", form), "text/html")
        rows = "".join(("<tr><td>%s<td>%s<td><form method=post><input type=hidden name=id value=%s>"
                        "<input name=price value='%s'> <input name=novnc value='%s'> <input type=checkbox name=published%s>"
                        "<button>Zapisz</button></form>") % (html.escape(p["Name"]), html.escape(p["Kind"]), p["Id"],
                        html.escape(str(p["Price"] or "")), html.escape(p["NoVncUrl"]), " checked" * p["Published"]) for p in load())
        upload = ("<p>Import floty: <input type=file accept=.json onchange=\"this.files[0].text().then(t => fetch('/api/import', "
                  "{method: 'POST', body: t})).then(r => r.text()).then(t => { alert(t); location.reload(); })\"></p>")
        self.reply(200, page("Panel administratora Elvovel", upload + "<table>%s</table>" % rows), "text/html", cookie and (cookie, ""))

    def do_POST(self):
        try:
            if self.path == "/admin.html": return self.post_admin(parse_qs(self.body()))
            request = json.loads(self.body() or "{}")
            if self.path == "/api/login":
                token = self.login(request.get("password") if isinstance(request, dict) else None)
                if not token: return self.reply(401, {"error": "wrong password"})
                return self.reply(200, {"ok": True}, cookie=(token, ""))
            if self.path == "/api/logout":
                sessions.discard(self.session())
                return self.reply(200, {"ok": True}, cookie=("", "; Max-Age=0"))
            if self.path != "/api/import": return self.reply(404, {"error": "not found"})
            if not self.session(): return self.reply(401, {"error": "log in first"})
            self.reply(200, {"imported": import_fleet(request)})
        except ValueError as error: self.reply(400, {"error": str(error)})

    def post_admin(self, form):
        if "password" in form:
            token = self.login(form["password"][0])
            return self.admin(token) if token else self.reply(401, page("Nieprawidłowe hasło", ""), "text/html")
        if not self.session(): return self.reply(401, page("Zaloguj się", ""), "text/html")
        phones = load()
        for phone in phones:
            if phone["Id"] == form.get("id", [""])[0]:
                price = form.get("price", [""])[0]
                phone.update(Price=float(price) if price else None, NoVncUrl=form.get("novnc", [""])[0], Published="published" in form)
        save(phones)
        self.admin()

ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
