#!/usr/bin/env python3
"""Stand-in for the cPOS cloud API that the POS auto-updater downloads new versions from.

It answers from a releases folder of <version>.zip (the POS package, files under POS/) and
<version>.sql (that version's database script), and offers the newest version. Packages and
scripts are numbered in version order from 1. What a store reports through sync/store is kept
in <data>/stores.json.

    python3 stubs/cpos/cpos_server.py --port 8080 --releases DIR --data DIR
"""
import argparse
import base64
import gzip
import http.server
import json
import os
from urllib.parse import parse_qs, urlparse


def releases(ext):
    """[(id, version, file name)] of one kind of file, in version order."""
    names = [f for f in os.listdir(OPTS.releases) if f.endswith(ext)]
    names.sort(key=lambda f: [int(p) if p.isdigit() else p for p in f[:-len(ext)].split(".")])
    return [(i + 1, f[:-len(ext)], f) for i, f in enumerate(names)]


class Api(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        base = "http://%s/" % self.headers["Host"]
        path = url.path.lower().rstrip("/")
        packages, scripts = releases(".zip"), releases(".sql")
        if path == "/api/file/getposfiles":
            answer = None
            if packages:
                i, version, name = packages[-1]
                answer = {"id": i, "filepath": base + "download/" + name, "fileType": "zip", "filename": name,
                          "version": version, "isActive": True}
        elif path == "/api/file/getdbfiles":
            answer = None
            if scripts:
                i, version, name = scripts[-1]
                exe = [p[0] for p in packages if p[1] == version]
                answer = {"id": i, "filepath": base + "download/" + name, "filename": name, "version": version,
                          "exeId": exe[0] if exe else 0}
        elif path == "/api/file/getdownloadurl":
            urls = {"ExeFileURL": base + "download/" + packages[-1][2] if packages else "",
                    "DbFileURL": base + "download/" + scripts[-1][2] if scripts else ""}
            answer = {"data": {"list": base64.b64encode(gzip.compress(json.dumps(urls).encode())).decode()}}
        elif path == "/api/file/sync/store":
            stores_file = os.path.join(OPTS.data, "stores.json")
            stores = json.load(open(stores_file)) if os.path.exists(stores_file) else {}
            stores[query.get("storeCode", "")] = {"ExeId": query.get("ExeId"), "DbId": query.get("DbId")}
            os.makedirs(OPTS.data, exist_ok=True)
            with open(stores_file, "w") as f:
                json.dump(stores, f)
            answer = {"success": True}
        elif path.startswith("/download/") and os.path.isfile(os.path.join(OPTS.releases, os.path.basename(url.path))):
            with open(os.path.join(OPTS.releases, os.path.basename(url.path)), "rb") as f:
                return self.reply(f.read(), "application/octet-stream")
        else:
            return self.send_error(404)
        self.reply(b"" if answer is None else json.dumps(answer).encode(), "application/json")

    def reply(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="cPOS API stand-in")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--releases", default="releases", help="folder of <version>.zip and <version>.sql")
    parser.add_argument("--data", default="cpos-data", help="folder where store versions are kept")
    OPTS = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", OPTS.port), Api)
    print("cPOS stand-in listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
