#!/usr/bin/env python3
"""Stand-in for the Microsoft sign-in service (login.microsoftonline.com), for tests and tries here.

Not the real service: an HTTP proxy on 127.0.0.1 that answers CONNECT itself and speaks TLS with a
self-signed certificate, serving only the refresh-token grant from a grants file and 404 otherwise.
Usage: python3 stubs/signin.py PORT GRANTS_FILE CERT_FILE
GRANTS_FILE: a JSON object, refresh token -> {"username", "uid", "utid"}.
"""
import base64, http.server, json, os, secrets, ssl, subprocess, sys, tempfile, urllib.parse

HOST = "login.microsoftonline.com"


def b64url(obj):
    return base64.urlsafe_b64encode(json.dumps(obj).encode()).rstrip(b"=").decode()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.reply(404, {"error": "not_found"})

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        field = lambda name: form.get(name, [""])[0]
        parts = self.path.split("?")[0].split("/")
        if len(parts) != 5 or parts[2:] != ["oauth2", "v2.0", "token"] or field("grant_type") != "refresh_token":
            return self.do_GET()
        scope = field("scope")
        if any(s.startswith("/") for s in scope.split()):
            return self.reply(400, {"error": "invalid_scope"})
        grant = grants.pop(field("refresh_token"), None)
        if grant is None:
            return self.reply(400, {"error": "invalid_grant"})
        refresh_token = secrets.token_urlsafe(24)
        grants[refresh_token] = grant
        claims = {"aud": field("client_id"), "iss": f"https://{HOST}/{grant['utid']}/v2.0", "tid": grant["utid"],
                  "oid": grant["uid"], "preferred_username": grant["username"]}
        self.reply(200, {"token_type": "Bearer", "scope": scope, "expires_in": 3600,
                         "access_token": secrets.token_urlsafe(24), "refresh_token": refresh_token,
                         "client_info": b64url({"uid": grant["uid"], "utid": grant["utid"]}),
                         "id_token": b64url({"alg": "none", "typ": "JWT"}) + "." + b64url(claims) + "."})


if __name__ == "__main__":
    port, grants_file, cert_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    with open(grants_file) as f:
        grants = json.load(f)
    key_file = os.path.join(tempfile.mkdtemp(), "key.pem")
    # A subject of its own each run: cert-sync drops a new certificate that shares an old one's subject hash.
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", f"/CN={HOST}/O={secrets.token_hex(8)}",
                    "-addext", "subjectAltName=DNS:" + HOST, "-keyout", key_file, "-out", cert_file],
                   check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert_file, key_file)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
