#!/usr/bin/env python3
"""Stand-in for the vendor's API (not the real service): speaks the contract of
001_DraraRelWindowsAgent/src/Api on a loopback address for runs and tests here.

Usage: api_server.py SETTINGS.json
The settings file (re-read on every request, so a person or a test can change the site) holds:
  listen            "127.0.0.1:8780"
  state             folder for registered clients, syncs and uploads (state.json, uploads/)
  secret_keys       the sites' secret keys that registration accepts
  site              gdpr, local_domains, local_resolvers, is_legacy_vpn_active,
                    diagnostics_sharing_enabled, remote_diagnostics_enabled (validate's answer)
  downloads         folder whose files are served at /downloads/<name>, each with
                    /downloads/<name>.sha256sum.asc: "<sha256> <name>" clear-signed with gpg
The signing key is the stand-in's own test key, signing-key.asc beside this file, imported into a
fresh gpg home for each signing, whose gpg-agent is stopped and home removed right after, so nothing
is left once the stand-in ends; the agent's .config lists its public key (PgpPublicKeys).
  update            file name in downloads offered by auto_update_check, or null
"""
import hashlib, json, os, re, subprocess, sys, tempfile, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SETTINGS_PATH = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "settings.json")
LOCK = threading.Lock()


def settings():
    with open(SETTINGS_PATH) as f:
        return json.load(f)


def state_path():
    return os.path.join(settings()["state"], "state.json")


def load_state():
    try:
        with open(state_path()) as f:
            return json.load(f)
    except FileNotFoundError:
        return {"clients": {}, "users": {}}


def save_state(state):
    os.makedirs(os.path.dirname(state_path()), exist_ok=True)
    with open(state_path(), "w") as f:
        json.dump(state, f, indent=2)


def clearsign(data):
    with tempfile.TemporaryDirectory(prefix="api-server-gnupg-", ignore_cleanup_errors=True) as home:
        gpg = ["gpg", "--homedir", home, "--batch", "--yes"]
        try:
            subprocess.run(gpg + ["--import", os.path.join(os.path.dirname(os.path.abspath(__file__)), "signing-key.asc")],
                           check=True, capture_output=True)
            return subprocess.run(gpg + ["--clearsign"], input=data, capture_output=True, check=True).stdout
        finally:
            subprocess.run(["gpgconf", "--homedir", home, "--kill", "gpg-agent"], capture_output=True)


def site_answer(site):
    return {k: site.get(k) for k in ("gdpr", "local_domains", "local_resolvers", "is_legacy_vpn_active")}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=None, raw=None, content_type="application/json"):
        data = raw if raw is not None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        return data

    def do_POST(self):
        path, _, query = self.path.partition("?")
        data = self.body()
        if path == "/v1/rc_diagnostic_reports/upload":
            return self.upload(query, data)
        try:
            request = json.loads(data or b"{}")
        except ValueError:
            return self.reply(400, {"success": False, "errors": ["invalid json"]})
        conf = settings()
        with LOCK:
            state = load_state()
            if path == "/v1/user_agents/register":
                answer = self.register(conf, state, request)
            elif path == "/v1/user_agents/reactivate":
                client = state["clients"].get(request.get("id") or "")
                ok = client is not None and client["secret_key"] == request.get("secret_key")
                answer = (200, {"success": ok, "invalid": not ok})
            elif path == "/v1/user_agents/validate":
                client = state["clients"].get(request.get("id") or "")
                site = conf.get("site", {})
                answer = (200, dict(site_answer(site), success=True, valid=client is not None,
                                    status="active" if client else "invalid",
                                    diagnostics_sharing_enabled=site.get("diagnostics_sharing_enabled", False),
                                    remote_diagnostics_enabled=site.get("remote_diagnostics_enabled", False)))
            else:
                m = re.fullmatch(r"/v1/user_agents/([^/]+)/(sync|auto_update_check)", path)
                client = state["clients"].get(m.group(1)) if m else None
                if client is None:
                    answer = (404, {"success": False, "errors": ["unknown user agent"]})
                elif m.group(2) == "sync":
                    answer = self.sync(conf, state, client, request)
                else:
                    update = conf.get("update")
                    host = self.headers.get("Host")
                    answer = (200, {"update": bool(update), "url": f"http://{host}/downloads/{update}" if update else None})
            save_state(state)
        self.reply(*answer)

    def register(self, conf, state, request):
        agent = request.get("user_agent")
        if not request.get("secret_key") or not isinstance(agent, dict) or not agent.get("client_id"):
            return 400, {"success": False, "errors": ["missing data"]}
        if request["secret_key"] not in conf.get("secret_keys", []):
            return 404, {"success": False, "errors": ["invalid site secret key"]}
        client_id = str(uuid.uuid4())
        state["clients"][client_id] = {"secret_key": request["secret_key"], "user_agent": agent, "syncs": []}
        return 200, {"success": True, "id": client_id}

    def sync(self, conf, state, client, request):
        agent = request.get("user_agent") or {}
        client["syncs"].append(agent)
        answer = dict(site_answer(conf.get("site", {})), success=True, user_id=None)
        login = agent.get("current_user_uuid")
        if login:
            users = state["users"]
            users.setdefault(login, len(users) + 1)
            answer["user_id"] = users[login]
        return 200, answer

    def upload(self, query, data):
        client_id = dict(p.partition("=")[::2] for p in query.split("&")).get("user_agent_id", "unknown")
        boundary = self.headers.get("Content-Type", "").partition("boundary=")[2].strip('"').encode()
        for part in data.split(b"--" + boundary):
            head, _, content = part.partition(b"\r\n\r\n")
            name = re.search(rb'filename="([^"]*)"', head)
            if b'name="file"' in head and name:
                folder = os.path.join(settings()["state"], "uploads", client_id)
                os.makedirs(folder, exist_ok=True)
                with open(os.path.join(folder, os.path.basename(name.group(1).decode())), "wb") as f:
                    f.write(content[:-2] if content.endswith(b"\r\n") else content)
                return self.reply(200, {"success": True})
        self.reply(400, {"success": False, "errors": ["no file"]})

    def do_GET(self):
        conf = settings()
        name = os.path.basename(self.path.partition("?")[0])
        if not self.path.startswith("/downloads/"):
            return self.reply(404, {"success": False})
        signed = name.endswith(".sha256sum.asc")
        path = os.path.join(conf["downloads"], name[:-len(".sha256sum.asc")] if signed else name)
        if not os.path.isfile(path):
            return self.reply(404, {"success": False})
        with open(path, "rb") as f:
            content = f.read()
        if signed:
            line = f"{hashlib.sha256(content).hexdigest()} {os.path.basename(path)}\n".encode()
            content = clearsign(line)
        self.reply(200, raw=content, content_type="application/octet-stream")

    def log_message(self, fmt, *args):
        sys.stderr.write("api-server: " + fmt % args + "\n")


if __name__ == "__main__":
    host, port = settings()["listen"].rsplit(":", 1)
    print(f"api-server listening on {host}:{port}", flush=True)
    ThreadingHTTPServer((host, int(port)), Handler).serve_forever()
