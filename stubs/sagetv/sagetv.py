#!/usr/bin/env python3
"""Stands in for the web interface of a SageTV server (the two requests that Wellenor makes).

    python3 sagetv.py PORT FOLDER

Listens on 127.0.0.1:PORT (0 picks a free port) and prints the port on the first line.
- GET /sage/MediaFileInfo?...&FileName=<path of a recording> answers with the sageShowInfo XML
  kept in FOLDER as "<file name>.xml" (e.g. show.mpg.xml for D:\\TV\\show.mpg), 404 when there
  is none.
- GET /sage/GlobalCommand?command=<name> appends the name to FOLDER/commands.log (the rescan of
  the media library is "UpdateMediaLibrary") and answers OK.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class SageHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/sage/MediaFileInfo" and "FileName" in query:
            # the server's own path of the file: Windows or Unix separators
            name = query["FileName"][0].replace("\\", "/").rsplit("/", 1)[-1]
            kept = os.path.join(FOLDER, name + ".xml")
            if os.path.isfile(kept):
                with open(kept, "rb") as f:
                    self.answer(200, "text/xml", f.read())
                return
            self.answer(404, "text/plain", b"No media file " + name.encode())
        elif url.path == "/sage/GlobalCommand" and "command" in query:
            with open(os.path.join(FOLDER, "commands.log"), "a") as f:
                f.write(query["command"][0] + "\n")
            self.answer(200, "text/html", b"<html><body>Command sent</body></html>")
        else:
            self.answer(404, "text/plain", b"Not found")

    def answer(self, code, contentType, body):
        self.send_response(code)
        self.send_header("Content-Type", contentType)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), SageHandler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
