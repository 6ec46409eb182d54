#!/usr/bin/env python3
"""Stand-in for the maker's website, which serves updates, licences and password resets.

The real site cannot be reached, so this server answers in its place. It listens on 127.0.0.1
and is the program's HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the program's own URLs
stay as they are. The update check comes over HTTPS: a CONNECT through the proxy is answered
with TLS under tls/updates.example.pem beside this file, a self-signed certificate for
updates.example that openssl makes at the first start. update_api.php offers --latest when it is
newer than the asked version; license_api.php always refuses licences and keeps password reset
requests, which the site admin decides on this server's own page (opened directly, not through
the proxy):
  http://127.0.0.1:PORT/admin/reset?id=N&decision=approve|reject[&note=...]
Python 3 standard library and the openssl command only. Stops on Ctrl-C or SIGTERM.
"""
import argparse
import itertools
import json
import os
import secrets
import signal
import ssl
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

LATEST = "1.1.0"
PORT = 8765
TLS_DIR = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tls")
CERT, KEY = os.path.join(TLS_DIR, "updates.example.pem"), os.path.join(TLS_DIR, "updates.example.key")
tls = None  # server-side TLS context for CONNECT tunnels
resets = {}  # id -> request (user, machine, unit, reason, contact, status, password, note)
next_id = itertools.count(1)


def version_tuple(v):
    return tuple(int(p) if p.isdigit() else 0 for p in v.strip().split("."))


def reply(ok, message="", **kw):
    r = {"ok": ok, "message": message, "id": 0, "status": "", "license_code": "",
         "admin_note": "", "new_password": "", "admin_user": ""}
    r.update(kw)
    return r


def update_api(q):
    asked = q.get("version", "0")
    newer = version_tuple(LATEST) > version_tuple(asked)
    return {"has_update": newer, "version": LATEST,
            "notes": "V%s：修复已知问题，提升稳定性。" % LATEST if newer else "",
            "url": "http://updates.example/download/fenvavo-%s.zip" % LATEST if newer else ""}


def license_api(q):
    action = q.get("action", "")
    if action == "apply":
        return reply(False, "授权服务器暂停受理新的授权申请，请联系软件供应商。")
    if action == "status":
        return reply(True, "授权申请未通过。", id=int(q.get("id", "0") or 0), status="rejected",
                     admin_note="授权服务器暂停受理，申请未通过。")
    if action == "cancel":
        return reply(True, "申请已取消。", id=int(q.get("id", "0") or 0), status="cancelled")
    if action == "check":
        return reply(True, "本机授权已被删除。", status="deleted")
    if action == "reset_apply":
        rid = next(next_id)
        resets[rid] = {"user": q.get("user", ""), "machine": q.get("machine", ""),
                       "unit": q.get("unit", ""), "reason": q.get("reason", ""),
                       "contact": q.get("contact", ""), "status": "pending",
                       "password": "", "note": ""}
        print("reset request %d for %r (contact %r, reason %r); approve: "
              "http://127.0.0.1:%d/admin/reset?id=%d&decision=approve"
              % (rid, resets[rid]["user"], resets[rid]["contact"], resets[rid]["reason"],
                 PORT, rid), flush=True)
        return reply(True, "重置申请已提交，等待网站管理员审核。", id=rid, status="pending")
    if action == "reset_status":
        rid = int(q.get("id", "0") or 0)
        r = resets.get(rid)
        if r is None:
            return reply(False, "没有找到这个申请编号。", id=rid)
        if r["status"] == "approved":
            return reply(True, "申请已通过，密码已重置。", id=rid, status="approved",
                         new_password=r["password"], admin_user=r["user"])
        if r["status"] == "rejected":
            return reply(True, "申请被拒绝。", id=rid, status="rejected", admin_note=r["note"])
        return reply(True, "申请正在审核中。", id=rid, status="pending")
    return reply(False, "未知的操作：" + action)


def admin_reset(q):
    r = resets.get(int(q.get("id", "0") or 0))
    decision = q.get("decision", "")
    if r is None or decision not in ("approve", "reject"):
        return 404, "no such request, or decision is not approve/reject\n"
    if decision == "approve":
        r["status"], r["password"] = "approved", "%08d" % secrets.randbelow(10 ** 8)
        return 200, "approved: account %s, new password %s\n" % (r["user"], r["password"])
    r["status"], r["note"] = "rejected", q.get("note", "")
    return 200, "rejected: account %s, note %s\n" % (r["user"], r["note"])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self):
        url = urlsplit(self.path)  # absolute URL when reached as a proxy
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        n = int(self.headers.get("Content-Length") or 0)
        if n:
            body = self.rfile.read(n).decode("utf-8")
            q.update({k: v[0] for k, v in parse_qs(body).items()})
        path = url.path
        if path.endswith("/update_api.php"):
            self.send(200, json.dumps(update_api(q), ensure_ascii=False), "application/json")
        elif path.endswith("/license_api.php"):
            self.send(200, json.dumps(license_api(q), ensure_ascii=False), "application/json")
        elif path == "/admin/reset":
            self.send(*admin_reset(q), "text/plain")
        else:
            self.send(404, "not found\n", "text/plain")

    do_GET = do_POST = handle_any

    def do_CONNECT(self):
        # Ends the tunnel here: the requests inside it are answered like the plain ones.
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)

    def send(self, code, text, ctype):
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


def make_cert():
    if not (os.path.exists(CERT) and os.path.exists(KEY)):
        os.makedirs(TLS_DIR, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=updates.example", "-addext", "subjectAltName=DNS:updates.example",
                        "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(CERT, KEY)
    return ctx


def main():
    global LATEST, PORT, tls
    ap = argparse.ArgumentParser(description="Stand-in for the maker's website.")
    ap.add_argument("--port", type=int, default=PORT)
    ap.add_argument("--latest", default=LATEST, help="latest version offered by update_api.php")
    a = ap.parse_args()
    LATEST, PORT = a.latest, a.port
    tls = make_cert()
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.daemon_threads = True
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("stand-in website on http://127.0.0.1:%d (latest version %s)" % (PORT, LATEST), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
