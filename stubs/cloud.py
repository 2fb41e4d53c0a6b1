#!/usr/bin/env python3
"""Stand-in for the analytics cloud, for tests and tries on this machine only (127.0.0.1).
POST /authenticate issues a new random token and answers the intervention level;
POST /upload?name=N refuses a token it did not issue (401) and saves the body as STORE/N."""
import argparse, http.server, json, os, secrets, urllib.parse

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--store", required=True)
parser.add_argument("--intervention", default="NONE")
args = parser.parse_args()
tokens = set()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path == "/authenticate":
            token = secrets.token_hex(16)
            tokens.add(token)
            self.answer(200, json.dumps({"token": token, "controlInterventionLevel": args.intervention}).encode())
        elif url.path == "/upload":
            if self.headers.get("Authorization", "").removeprefix("Bearer ") not in tokens:
                return self.answer(401, b"")
            name = os.path.basename(urllib.parse.parse_qs(url.query)["name"][0])
            with open(os.path.join(args.store, name), "wb") as f:
                f.write(body)
            self.answer(200, b"")
        else:
            self.answer(404, b"")

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


os.makedirs(args.store, exist_ok=True)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
