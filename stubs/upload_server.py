#!/usr/bin/env python3
"""Stand-in for the spirometry upload server (the program's httpsUploadURL).

Usage: upload_server.py PORT FOLDER. Listens on 127.0.0.1:PORT and accepts a POST of a
multipart form with one file (as WebClient.UploadFile sends it) and the query values deviceId
and numRecords. A file whose line count equals numRecords is stored in FOLDER as
<deviceId>_<n>.txt and answered with 200; a missing file or a wrong count gets 400.
"""
import email.parser, email.policy, os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        query = urllib.parse.parse_qs(urllib.parse.urlparse(self.path).query)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = ("Content-Type: " + self.headers.get("Content-Type", "") + "\r\n\r\n").encode()
        form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        files = [p.get_payload(decode=True) for p in form.iter_parts() if p.get_filename()] \
            if form.is_multipart() else []
        device, count = query.get("deviceId", ["?"])[0], query.get("numRecords", ["-1"])[0]
        if not files:
            return self.answer(400, "no file")
        lines = len(files[0].splitlines())
        if str(lines) != count:
            return self.answer(400, "file has %d lines, numRecords is %s" % (lines, count))
        n = len(os.listdir(FOLDER))
        with open(os.path.join(FOLDER, "%s_%d.txt" % (device, n)), "wb") as f:
            f.write(files[0])
        self.answer(200, "OK: %s records from device %s" % (count, device))

    def answer(self, status, text):
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text.encode())


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
