#!/usr/bin/env python3
"""Stand-in for the TA service's named pipe TouchpointAnalyticsService. Mono serves a pipe
NAME as the Unix socket /tmp/CoreFxPipe_NAME. Each line gets the reply "Running", or
"ShuttingDown" when started with --shutting-down."""
import os, socketserver, sys

PATH = "/tmp/CoreFxPipe_TouchpointAnalyticsService"
REPLY = b"ShuttingDown\n" if "--shutting-down" in sys.argv else b"Running\n"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for _ in self.rfile:
            self.wfile.write(REPLY)


if os.path.exists(PATH):
    os.remove(PATH)
socketserver.ThreadingUnixStreamServer(PATH, Handler).serve_forever()
