#!/usr/bin/env python3
# Stands in for the update server (updates.example) that Chromefern.Update talks to: serves a
# release feed (/feed.json) and one package on 127.0.0.1, for Deadeye's Updates section to use.
#   python3 stubs/update-server/serve.py PACKAGE [--version 1.0.1] [--port 8642] [--minimum V] [--note TEXT]... [--notes-url URL]
import argparse, hashlib, http.server, json, os
from urllib.parse import quote

ap = argparse.ArgumentParser(description="Serves a release feed and a package on 127.0.0.1.")
ap.add_argument("package", help="the file offered as the new build (an .exe that installs it)")
ap.add_argument("--version", default="1.0.1", help="the version the feed offers")
ap.add_argument("--minimum", help="the lowest version still allowed (older builds are told to update)")
ap.add_argument("--note", action="append", default=[], help="a release-notes line (repeatable)")
ap.add_argument("--notes-url", help="the link What's new opens (Deadeye opens only https)")
ap.add_argument("--port", type=int, default=8642)
args = ap.parse_args()

name = os.path.basename(args.package)
path = "/packages/" + quote(name)
with open(args.package, "rb") as f:
    body = f.read()
feed = json.dumps({
    "version": args.version,
    "minimumVersion": args.minimum,
    "notes": args.note,
    "notesUrl": args.notes_url,
    "url": path.lstrip("/"),
    "sha256": hashlib.sha256(body).hexdigest(),
}, indent=2).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        content = {"/feed.json": feed, path: body}.get(self.path)
        if content is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if self.path == "/feed.json" else "application/octet-stream")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)


print(f"feed: http://127.0.0.1:{args.port}/feed.json  ({args.version}, {name}, {len(body)} bytes)", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
