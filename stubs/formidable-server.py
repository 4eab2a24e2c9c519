#!/usr/bin/env python3
"""Stand-in for the Formidable server, which cannot be had here. It listens on 127.0.0.1 and takes
POST /documents?format=F&penId=P (the path is not checked) with Basic authentication: wrong or
missing credentials get 401, an empty body 400, and each upload is stored in the folder as N-P.F."""
import argparse, base64, http.server, os, re, urllib.parse

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8080)
args.add_argument("--user", required=True)
args.add_argument("--password", required=True)
args.add_argument("--folder", default="uploads")
args = args.parse_args()
os.makedirs(args.folder, exist_ok=True)
expected = "Basic " + base64.b64encode(f"{args.user}:{args.password}".encode()).decode()


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, text):
        body = text.encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Authorization") != expected:
            return self.answer(401, "Wrong or missing credentials")
        if not data:
            return self.answer(400, "Empty document")
        query = urllib.parse.parse_qs(url.query)
        name = lambda key, default: re.sub(r"[^A-Za-z0-9_-]", "_", query.get(key, [default])[0]) or default
        number = len(os.listdir(args.folder)) + 1
        path = os.path.join(args.folder, f"{number:04d}-{name('penId', 'nopen')}.{name('format', 'pgc')}")
        with open(path, "wb") as stored:
            stored.write(data)
        self.answer(201, os.path.basename(path))


server = http.server.HTTPServer(("127.0.0.1", args.port), Handler)
print(f"Formidable server stand-in on http://127.0.0.1:{args.port}, storing in {args.folder}", flush=True)
server.serve_forever()
