#!/usr/bin/env python3
# Stand-in for the licence (activation) server that LicenseClient talks to; loopback only.
# It knows no sold keys, so every POST /activate and /check ends in a refusal with its reason,
# as JSON {"ok": false, "reason": "..."} (the format LicenseClient reads). It never says yes.
# Usage: server.py [PORT]   (0 or none = a free port); prints the port it listens on, then serves.
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        n = int(self.headers.get('Content-Length') or 0)
        try:
            req = json.loads(self.rfile.read(n).decode('utf-8') or '{}')
        except ValueError:
            req = {}
        key = str(req.get('key') or '').strip()
        if self.path.rstrip('/') not in ('/activate', '/check'):
            reason = 'Неизвестный запрос ' + self.path
        elif not key:
            reason = 'Ключ не указан.'
        else:
            reason = 'Ключ ' + key + ' не найден на сервере активации.'
        body = json.dumps({'ok': False, 'reason': reason}, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write('licence: ' + (fmt % args) + '\n')


srv = HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(srv.server_address[1], flush=True)
srv.serve_forever()
