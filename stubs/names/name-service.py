#!/usr/bin/env python3
"""Stand-in for the remote device-name service that Internal/Remote/RestAPI.cs asks (for tests and
the example): an HTTP server on 127.0.0.1 answering GET /devices/{id}/name from the table of names
it is started with, and 404 for an id it doesn't know.

    python3 stubs/names/name-service.py [--port N] ID=NAME ...

It prints "ready http://127.0.0.1:PORT" once it listens; point the SDK at it with
VALVALIX_NAME_SERVICE=http://127.0.0.1:PORT."""
import argparse, json, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=0)
parser.add_argument("names", nargs="*", help="ID=NAME, ID a device id number or uuid")
args = parser.parse_args()
names = dict(n.split("=", 1) for n in args.names)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        match = re.fullmatch(r"/devices/([^/?]+)/name(\?.*)?", self.path)
        key = match and match.group(1)
        if key not in names:
            self.send_error(404)
            return
        number = int(key) if key.isdigit() else 0
        uuid = "" if key.isdigit() else key
        body = json.dumps({"data": {"device_id_number": number, "device_name": names[key], "device_uuid": uuid}}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *_):
        pass


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"ready http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
