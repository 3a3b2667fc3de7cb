#!/usr/bin/env python3
"""Stand-in for Galrodor's update server, which can't be had here (standard library only).

    python3 server.py PORT FOLDER      (PORT 0 picks a free one)

Listens on 127.0.0.1:PORT and prints "ready http://127.0.0.1:PORT/browser/manifest.json"
once it accepts requests; point "updateManifestUrl" in the data folder's settings.json there.
  GET /browser/manifest.json?...  {"version","url","sha256","notes"} for the newest package in
      FOLDER named ZenviFen-<version>-<kind>-<arch>.msi|.exe; among that version's files the
      query's kind (Msi -> .msi, Setup -> .exe) and arch are preferred. Notes come from
      FOLDER/notes.txt. A FOLDER/manifest.json, if present, is served as-is instead (for
      broken or hand-made manifests).
  GET /files/<name>               the package file itself
  POST /report                    204; the body is printed to stdout
"""
import hashlib, json, os, re, shutil, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

PACKAGE = re.compile(r"^ZenviFen-(\d+(?:\.\d+){1,3})-([^-]+)-([^-]+)\.(msi|exe)$", re.I)
EXT = {"msi": "msi", "setup": "exe"}


def manifest(folder, port, query):
    own = os.path.join(folder, "manifest.json")
    if os.path.isfile(own):
        with open(own, "rb") as f:
            return f.read()
    kind = EXT.get(query.get("kind", [""])[0].lower())
    arch = query.get("arch", [""])[0].lower()
    found = [(tuple(map(int, (m[1] + ".0.0.0").split(".")[:4])), m[4].lower() == kind, m[3].lower() == arch, m[0], m[1])
             for m in map(PACKAGE.match, sorted(os.listdir(folder))) if m]
    if not found:
        return None
    *_, name, version = max(found)
    with open(os.path.join(folder, name), "rb") as f:
        sha = hashlib.sha256(f.read()).hexdigest()
    notes_path = os.path.join(folder, "notes.txt")
    notes = open(notes_path, encoding="utf-8").read() if os.path.isfile(notes_path) else ""
    return json.dumps({"version": version, "url": f"http://127.0.0.1:{port}/files/{name}",
                       "sha256": sha, "notes": notes}).encode()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        folder = self.server.folder
        if url.path == "/browser/manifest.json":
            body = manifest(folder, self.server.server_address[1], parse_qs(url.query))
            return self.reply(200, body) if body else self.reply(404, b"no packages", "text/plain")
        name = unquote(url.path[len("/files/"):]) if url.path.startswith("/files/") else ""
        if name and "/" not in name and name in os.listdir(folder):
            path = os.path.join(folder, name)
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(os.path.getsize(path)))
            self.end_headers()
            with open(path, "rb") as f:
                shutil.copyfileobj(f, self.wfile)
            return
        self.reply(404, b"not found", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if urlsplit(self.path).path != "/report":
            return self.reply(404, b"not found", "text/plain")
        print("report", body.decode("utf-8", "replace"), flush=True)
        self.reply(204)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.folder = os.path.abspath(sys.argv[2])
    print(f"ready http://127.0.0.1:{server.server_address[1]}/browser/manifest.json", flush=True)
    server.serve_forever()
