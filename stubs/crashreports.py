#!/usr/bin/env python3
"""STAND-IN for the vendor's crash-report server, which cannot be had here.

Usage: crashreports.py PORT FOLDER. Listens on 127.0.0.1:PORT. A POST of form fields to
/crashreports/sccCrashReport.php (what QuickClone.SendLastLog and Utilities.ReportFatalException
send) is stored, every field, in a new file in FOLDER, and answered with one line naming that
file and the fields stored; anything else gets 404. Point the program at it with
SCC_CRASH_REPORT_URL=http://127.0.0.1:PORT/crashreports/sccCrashReport.php.
"""
import os
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl

PATH = "/crashreports/sccCrashReport.php"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != PATH:
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("ascii")
        fields = parse_qsl(body, keep_blank_values=True)
        fd, name = tempfile.mkstemp(prefix="report-", suffix=".txt", dir=self.server.folder)
        with os.fdopen(fd, "w") as f:
            for key, value in fields:
                f.write("--- %s\n%s\n" % (key, value))
        self.answer(200, "Stored %s: %s" % (os.path.basename(name), ", ".join(k for k, _ in fields)))

    def do_GET(self):
        self.send_error(404)

    def answer(self, code, text):
        data = (text + "\n").encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.folder = sys.argv[2]
    os.makedirs(server.folder, exist_ok=True)
    print("crash-report stand-in on 127.0.0.1:%d, storing in %s" % (server.server_port, server.folder), flush=True)
    server.serve_forever()
