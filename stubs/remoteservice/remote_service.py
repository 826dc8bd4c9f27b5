#!/usr/bin/env python3
"""Stands in for the remote processing service of another machine, the server that
RemoteServicesClient (Wellenor.Common/src/Shared/RemoteServicesClient.cs) talks to.

    python3 remote_service.py PORT FOLDER

Listens on 127.0.0.1:PORT (0 picks a free port) and prints the port on the first line. Each
request is one line, "PROCESS<TAB>input<TAB>output<TAB>profile"; the service takes the
request when the input file is there, appending the line's three names (tab-separated) to
FOLDER/requests.log, its queue, and answers "OK"; otherwise it answers "ERROR <reason>".
"""
import os
import socketserver
import sys


class RequestHandler(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            fields = raw.decode("utf-8").rstrip("\r\n").split("\t")
            if len(fields) != 4 or fields[0] != "PROCESS":
                answer = "ERROR unknown request"
            elif not os.path.isfile(fields[1]):
                answer = "ERROR no file " + fields[1]
            else:
                with open(os.path.join(FOLDER, "requests.log"), "a", encoding="utf-8") as f:
                    f.write("\t".join(fields[1:]) + "\n")
                answer = "OK"
            self.wfile.write((answer + "\n").encode("utf-8"))
            self.wfile.flush()


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    server = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), RequestHandler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    server.serve_forever()
