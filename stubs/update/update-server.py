#!/usr/bin/env python3
"""Stand-in for InputStitch's update server (the download host and the release address), which
these machines cannot reach. It listens on 127.0.0.1 only and serves:
  .../InputStitch-update.xml   the manifest: the version given, the program's address on this
                               server and the program's SHA-256, taken when the server starts
  /download/<program's name>   the program file, read afresh on each request
A program file changed after the start is served as it now is, against the hash announced at the
start, as a corrupted download would be. The first line written is "listening http://127.0.0.1:PORT";
point INPUTSTITCH_UPDATE_SERVER at that address.

    python3 stubs/update/update-server.py --version 1.7.0 --program path/to/InputStitch.exe [--port 0]
"""
import argparse, hashlib, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

parser = argparse.ArgumentParser()
parser.add_argument("--version", required=True)
parser.add_argument("--program", required=True)
parser.add_argument("--port", type=int, default=0)
args = parser.parse_args()
name = os.path.basename(args.program)
with open(args.program, "rb") as f:
    sha256 = hashlib.sha256(f.read()).hexdigest()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path.endswith("/InputStitch-update.xml"):
            url = "http://127.0.0.1:%d/download/%s" % (self.server.server_port, name)
            body = ("<UpdateManifest><Version>%s</Version><DownloadUrl>%s</DownloadUrl><Sha256>%s</Sha256></UpdateManifest>"
                    % (escape(args.version), escape(url), sha256)).encode("utf-8")
            kind = "application/xml"
        elif path == "/download/" + name:
            with open(args.program, "rb") as f:
                body = f.read()
            kind = "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print("listening http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
