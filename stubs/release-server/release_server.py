#!/usr/bin/env python3
"""Stand-in for GitHub's release API (api.github.com) and its release downloads, for the FFmpeg download.

    release_server.py FOLDER [--tag TAG] [--port PORT]

Serves the files of FOLDER as the assets of one release, TAG (default: FOLDER's name), on
http://127.0.0.1:PORT (PORT 0 takes a free one); prints that base URL once it listens.
  GET /repos/{owner}/{repo}/releases/latest and /repos/{owner}/{repo}/releases/tags/{TAG}:
      {"tag_name", "assets": [{"name", "browser_download_url", "size"}]}
  GET /{owner}/{repo}/releases/download/{TAG}/{name}: the file, with its Content-Length.
Any owner and repo answer; anything else is 404.
"""
import argparse
import http.server
import json
import os
import shutil
import urllib.parse

parser = argparse.ArgumentParser()
parser.add_argument("folder")
parser.add_argument("--tag")
parser.add_argument("--port", type=int, default=8600)
args = parser.parse_args()
folder = os.path.abspath(args.folder)
tag = args.tag or os.path.basename(folder)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).strip("/").split("/")
        files = sorted(f for f in os.listdir(folder) if os.path.isfile(os.path.join(folder, f)))
        if parts[0] == "repos" and parts[3:] in (["releases", "latest"], ["releases", "tags", tag]):
            base = f"http://{self.headers['Host']}/{parts[1]}/{parts[2]}/releases/download/{tag}/"
            body = json.dumps({"tag_name": tag, "assets": [
                {"name": f, "browser_download_url": base + urllib.parse.quote(f),
                 "size": os.path.getsize(os.path.join(folder, f))} for f in files]}).encode()
            self.answer("application/json", len(body), lambda out: out.write(body))
        elif len(parts) == 6 and parts[2:5] == ["releases", "download", tag] and parts[5] in files:
            path = os.path.join(folder, parts[5])
            with open(path, "rb") as f:
                self.answer("application/octet-stream", os.path.getsize(path), lambda out: shutil.copyfileobj(f, out))
        else:
            self.send_error(404)

    def answer(self, content_type, length, write):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(length))
        self.end_headers()
        try:
            write(self.wfile)
        except (BrokenPipeError, ConnectionResetError):
            pass  # the client gave up (a cancelled download)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
