#!/usr/bin/env python3
# Stand-in for an RFC 3161 time-stamping authority (TSA), for tests only.
# A small HTTP server on 127.0.0.1: it hands each POSTed query to `openssl ts -reply`,
# signed with the TSA certificate and key given on the command line, and checks
# HTTP basic auth when started with --user. It prints its port, then serves until
# its stdin closes.
import argparse, base64, http.server, os, shutil, subprocess, sys, tempfile, threading

p = argparse.ArgumentParser()
p.add_argument("--cert", required=True)
p.add_argument("--key", required=True)
p.add_argument("--port", type=int, default=0)
p.add_argument("--user")
p.add_argument("--password", default="")
a = p.parse_args()
work = tempfile.mkdtemp(prefix="tsa-")
with open(os.path.join(work, "serial"), "w") as f:
    f.write("01\n")
with open(os.path.join(work, "tsa.cnf"), "w") as f:
    f.write("[tsa]\ndefault_tsa = tsa1\n[tsa1]\nserial = %s/serial\nsigner_digest = sha256\n"
            "default_policy = 1.2.3.4.1\ndigests = sha1, sha256\ness_cert_id_chain = no\n" % work)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if a.user is not None:
            expected = "Basic " + base64.b64encode(("%s:%s" % (a.user, a.password)).encode()).decode()
            if self.headers.get("Authorization") != expected:
                self.send_response(401)
                self.send_header("WWW-Authenticate", 'Basic realm="tsa"')
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with tempfile.TemporaryDirectory(dir=work) as d:
            q, r = os.path.join(d, "q.tsq"), os.path.join(d, "r.tsr")
            with open(q, "wb") as f:
                f.write(query)
            subprocess.run(["openssl", "ts", "-reply", "-config", os.path.join(work, "tsa.cnf"), "-queryfile", q,
                            "-signer", a.cert, "-inkey", a.key, "-out", r], check=False, capture_output=True)
            body = open(r, "rb").read() if os.path.exists(r) else b""
        self.send_response(200 if body else 400)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", a.port), Handler)
print(server.server_address[1], flush=True)
threading.Thread(target=lambda: (sys.stdin.read(), server.shutdown()), daemon=True).start()
server.serve_forever()
shutil.rmtree(work)
