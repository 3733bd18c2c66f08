#!/usr/bin/env python3
# Stand-in for Steam's SDR config service (ISteamApps/GetSDRConfig) that GamePing.Regions reads
# for CS2 and Dota 2; loopback only. GET ...?appid=N answers with the file the run gives it:
# FILE with "{appid}" replaced by N (e.g. /tmp/sdr_{appid}.json), 404 when there is none.
# Point the program at it with the setting ping.sdr=http://127.0.0.1:PORT/?appid={0}
# Usage: sdr.py FILE [PORT]   (0 or none = a free port); prints the port, then serves.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        appid = parse_qs(urlparse(self.path).query).get('appid', [''])[0]
        try:
            body = open(sys.argv[1].replace('{appid}', appid), 'rb').read()
            self.send_response(200)
        except OSError:
            body = b'{"success": false}'
            self.send_response(404)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


srv = HTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(srv.server_address[1], flush=True)
srv.serve_forever()
