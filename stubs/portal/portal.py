#!/usr/bin/env python3
"""Stand-in for the support portal server (melmeza.example), for tests and tries on this machine.

It listens on 127.0.0.1 as an HTTP proxy. A CONNECT to the portal's host on port 443 is answered
with TLS, under a throwaway self-signed certificate made at each start, and served the client API
(/api/client/...). Plain HTTP on the same port serves the calls for tests and tries
(/control/...): what was received, a remote-help request, and approval. Approval stands for the
support side's permission: only a /control/approve call sets it. One line is printed per call.
"""
import argparse
import datetime
import json
import os
import shutil
import ssl
import subprocess
import tempfile
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "melmeza.example"


def now(minutes=0):
    moment = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(minutes=minutes)
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


class Portal:
    """The portal's state: invitation codes, enrolled clients, reports and remote answers."""

    def __init__(self, codes, poll):
        self.lock = threading.Lock()
        self.codes = set(codes)
        self.poll = poll
        self.bound = {}      # invitation code -> deviceId
        self.clients = {}    # clientId -> client
        self.tokens = {}     # device token -> clientId
        self.reports = {}    # idempotencyKey -> report
        self.answers = []

    @staticmethod
    def status(client):
        return {key: client[key] for key in ("clientId", "clientCode", "displayName", "status", "approved",
                                             "capabilities", "lastSeenAt", "remoteRequest", "pollAfterSeconds")}

    def enroll(self, body, client):
        code = str(body.get("code", "")).strip().upper()
        device = str(body.get("deviceId", ""))
        if code not in self.codes:
            return 404, {"error": "El código de invitación no existe o ya expiró."}
        if not device:
            return 400, {"error": "Falta el identificador del equipo."}
        if self.bound.setdefault(code, device) != device:
            return 409, {"error": "El código de invitación ya está vinculado a otro equipo."}
        client = next((c for c in self.clients.values() if c["clientCode"] == code), None)
        if client is None:
            client_id = "cli_" + uuid.uuid4().hex[:12]
            client = self.clients[client_id] = {
                "clientId": client_id, "clientCode": code, "displayName": "PC de cliente " + str(len(self.clients) + 1),
                "status": "pending", "approved": False, "capabilities": [], "lastSeenAt": now(),
                "remoteRequest": None, "pollAfterSeconds": self.poll}
        client["diagnostic"] = body.get("diagnostic")
        token = uuid.uuid4().hex + uuid.uuid4().hex
        self.tokens[token] = client["clientId"]
        return 200, dict(self.status(client), deviceToken=token)

    def client_status(self, body, client):
        client["lastSeenAt"] = now()
        return 200, self.status(client)

    def report(self, body, client):
        key = str(body.get("idempotencyKey", ""))
        if not key or not body.get("kind"):
            return 400, {"error": "Reporte incompleto."}
        self.reports.setdefault(key, {"clientId": client["clientId"], "kind": body.get("kind"), "summary": body.get("summary"),
                                      "payload": body.get("payload"), "idempotencyKey": key})
        return 200, {"accepted": True}

    def remote_response(self, body, client):
        request = client["remoteRequest"]
        if request is None or request["requestId"] != body.get("requestId"):
            return 404, {"error": "La solicitud de ayuda remota no existe o ya fue respondida."}
        self.answers.append({"clientId": client["clientId"], "requestId": request["requestId"], "decision": body.get("decision")})
        client["remoteRequest"] = None
        return 200, {"accepted": True}

    def received(self, body, client):
        return 200, {"reports": list(self.reports.values()), "remoteResponses": self.answers}

    def approve(self, body, client):
        target = self.clients.get(body.get("clientId"))
        if target is None:
            return 404, {"error": "Cliente desconocido."}
        target.update(approved=True, status="approved", capabilities=list(body.get("capabilities") or []))
        return 200, self.status(target)

    def request_remote(self, body, client):
        target = self.clients.get(body.get("clientId"))
        if target is None:
            return 404, {"error": "Cliente desconocido."}
        target["remoteRequest"] = {"requestId": "req_" + uuid.uuid4().hex[:12], "reason": body.get("reason", ""),
                                   "requestedBy": body.get("requestedBy", ""), "expiresAt": now(15)}
        return 200, target["remoteRequest"]


# (method, path) -> (Portal method, needs a device token)
CLIENT_ROUTES = {
    ("POST", "/api/client/enroll"): (Portal.enroll, False),
    ("GET", "/api/client/status"): (Portal.client_status, True),
    ("POST", "/api/client/reports"): (Portal.report, True),
    ("POST", "/api/client/remote-response"): (Portal.remote_response, True),
}
CONTROL_ROUTES = {
    ("GET", "/control/received"): (Portal.received, False),
    ("POST", "/control/approve"): (Portal.approve, False),
    ("POST", "/control/remote-request"): (Portal.request_remote, False),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunneled = False

    def log_message(self, format, *args):
        pass  # reply() prints the one line per call

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host != HOST or port != "443":
            self.close_connection = True
            return self.reply(403, {"error": "Este proxy solo conecta con " + HOST + ":443."})
        self.send_response(200, "Connection Established")
        self.end_headers()
        print("PROXY CONNECT " + self.path, flush=True)
        self.close_connection = True
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as error:
            print("PROXY TLS refused: " + str(error), flush=True)
            return
        TunnelHandler(tls, self.client_address, self.server)

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        routes = CLIENT_ROUTES if self.tunneled else CONTROL_ROUTES
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "El cuerpo no es JSON válido."})
        if (self.command, self.path) not in routes:
            return self.reply(404, {"error": "Ruta desconocida."})
        action, needs_token = routes[(self.command, self.path)]
        portal = self.server.portal
        with portal.lock:
            auth = self.headers.get("Authorization", "")
            client = portal.clients.get(portal.tokens.get(auth[7:])) if auth.startswith("Bearer ") else None
            if needs_token and client is None:
                status, answer = 401, {"error": "Token de dispositivo no válido."}
            else:
                status, answer = action(portal, body, client)
        self.reply(status, answer)

    def reply(self, status, value):
        data = json.dumps(value).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        print("%s %s %s -> %d" % ("TLS" if self.tunneled else "HTTP", self.command, self.path, status), flush=True)


class TunnelHandler(Handler):
    tunneled = True


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the support portal.")
    parser.add_argument("--port", type=int, default=0, help="port on 127.0.0.1 (0: any free port)")
    parser.add_argument("--code", action="append", default=[], help="an invitation code it accepts")
    parser.add_argument("--poll", type=int, default=60, help="pollAfterSeconds it answers")
    parser.add_argument("--cert-out", help="where to copy the certificate once it listens")
    args = parser.parse_args()

    folder = tempfile.mkdtemp(prefix="portal-")
    try:
        cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST, "-keyout", key, "-out", cert],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
        server.daemon_threads = True
        server.portal = Portal([code.strip().upper() for code in args.code], args.poll)
        server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        server.tls.load_cert_chain(cert, key)
        if args.cert_out:
            shutil.copy(cert, args.cert_out)
        print("PORTAL listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        shutil.rmtree(folder, ignore_errors=True)


if __name__ == "__main__":
    main()
