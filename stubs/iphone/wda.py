#!/usr/bin/env python3
# Stand-in for WebDriverAgent (XCTest runner a Mac starts on the iPhone; HTTP on port 8100), driving the stand-in
# iPhone of iphone.py (the same state folder, so USB screenshots show what WDA did): GET /status, POST /session,
# GET /session/ID/screenshot (base64 PNG), POST /session/ID/wda/tap/0 {x,y}, /wda/pressButton {name: home|volumeUp|
# volumeDown}, /wda/keys {value: [text]}, /wda/swipe {startX,startY,endX,endY,duration}.
# The lock screen: HOME (or a swipe up) shows the passcode keypad; taps on its cells (iphone.KEYPAD: 3 columns of
# width/3, 4 rows of 0.145*height from 0.42*height down; 1-9 row by row, 0 in the middle of the last row) or typed
# digits enter the passcode (seeded 482916); the iPhone unlocks when they spell it.
# Usage: wda.py --port N [--state DIR] [--udid UDID]  (state as iphone.py: XPHONE_IPHONE_STATE)
import argparse, base64, json, os, re, sys, time, uuid
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import iphone

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--state")
parser.add_argument("--udid")
args = parser.parse_args()
if args.state: os.environ["XPHONE_IPHONE_STATE"] = os.path.abspath(args.state)
root = iphone.devices_dir()
folder = os.path.join(root, args.udid or sorted(os.listdir(root))[0])
sessions = set()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, value, session=None):
        body = json.dumps({"value": value, "sessionId": session}).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json;charset=UTF-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, code, kind, message, session=None):
        self.reply(code, {"error": kind, "message": message}, session)

    def route(self):
        match = re.fullmatch(r"/session/([^/]+)(/.*)", self.path)
        if not match: return None, self.path
        if match.group(1) not in sessions:
            self.error(404, "invalid session id", "Session does not exist")
            return None, None
        return match.group(1), match.group(2)

    def do_GET(self):
        session, path = self.route()
        if path == "/status":
            with iphone.device_state(folder) as device: version = device["lockdown"]["ProductVersion"]
            self.reply(200, {"ready": True, "message": "WebDriverAgent is ready to accept commands", "state": "success",
                             "os": {"name": "iOS", "version": version}, "ios": {"ip": "127.0.0.1"}})
        elif session and path == "/screenshot":
            with iphone.device_state(folder) as device: png = iphone.render(folder, device)
            self.reply(200, base64.b64encode(png).decode(), session)
        elif path is not None:
            self.error(404, "unknown command", "Unhandled endpoint: " + self.path)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        session, path = self.route()
        if path == "/session":
            session = str(uuid.uuid4()).upper()
            sessions.add(session)
            self.reply(200, {"sessionId": session, "capabilities": {"device": "iphone", "sdkVersion": "17.5.1"}}, session)
            return
        if not session:
            if path is not None: self.error(404, "unknown command", "Unhandled endpoint: " + self.path)
            return
        with iphone.device_state(folder) as device:
            if path.startswith("/wda/tap/"):
                if device["locked"]: iphone.enter(folder, device, iphone.keypad_key(float(body["x"]), float(body["y"])))
                device["last_activity"] = time.time()
            elif path == "/wda/pressButton":
                name = str(body.get("name", "")).lower()
                if name == "home": iphone.press_home(folder, device)
                elif name not in ("volumeup", "volumedown"):
                    return self.error(400, "invalid argument", "The button '%s' is unknown" % body.get("name"), session)
            elif path == "/wda/keys":
                if not (device["locked"] and device["awake"]):
                    return self.error(400, "invalid element state", "Keyboard is not present", session)
                for key in "".join(body.get("value", [])): iphone.enter(folder, device, key if key.isdigit() else "")
            elif path == "/wda/swipe":
                if device["locked"] and float(body["startY"]) - float(body["endY"]) > iphone.H / 4: iphone.press_home(folder, device, "Swipe up")
                device["last_activity"] = time.time()
            else:
                return self.error(404, "unknown command", "Unhandled endpoint: " + self.path, session)
        self.reply(200, None, session)

    def log_message(self, fmt, *values):
        sys.stderr.write("wda: " + fmt % values + "\n")


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
