#!/usr/bin/env python3
# Stand-in for the relay service and its nodes that Relay (src/Relay.cs) talks to; loopback (or a run's own
# network namespace) only. The service: GET /ticket gives a token and the node list (the relay.server setting
# points here), or {"error", "code": "no_nodes"} when started without nodes. Each node listens on its own
# host (127.0.0.x): UDP on Api echoes every datagram back (Relay.Echo) and UDP on Port answers the tunnel
# program's handshakes the same way; HTTP on Api: POST /probe pings each target for real with ICMP (root)
# and gives the median ms per target (null = no reply; addresses not on this machine are not pinged);
# POST /up gives the tunnel settings for a valid token.
# Usage: relay.py [--port P] NODE...   NODE = id,name,country,host[,port,api]; prints the service's port.
import base64, json, os, secrets, socket, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

tokens, peers, pubs = set(), {}, {}
args = sys.argv[1:]
port = 0
if args[:1] == ['--port']:
    port, args = int(args[1]), args[2:]
nodes = []
for a in args:
    f = a.split(',')
    nodes.append({'id': f[0], 'name': f[1], 'country': f[2], 'host': f[3],
                  'port': int(f[4]) if len(f) > 4 else 51820, 'api': int(f[5]) if len(f) > 5 else 51821})


def key():
    return base64.b64encode(secrets.token_bytes(32)).decode()


def ping(ip, timeout=1.0):
    """One ICMP echo; ms or None."""
    try:
        socket.socket(socket.AF_INET, socket.SOCK_DGRAM).bind((ip, 0))   # only addresses of this machine
        s = socket.socket(socket.AF_INET, socket.SOCK_RAW, socket.IPPROTO_ICMP)
    except OSError:
        return None
    ident, data = secrets.randbelow(65536), b'evrabex-relay!'
    h = struct.pack('!BBHHH', 8, 0, 0, ident, 1) + data
    c = sum(struct.unpack('!11H', h))
    c = (c >> 16) + (c & 0xffff); c = ~(c + (c >> 16)) & 0xffff
    h = h[:2] + struct.pack('!H', c) + h[4:]
    t0 = time.monotonic()
    try:
        s.sendto(h, (ip, 0))
        while True:
            left = timeout - (time.monotonic() - t0)
            if left <= 0:
                return None
            s.settimeout(left)
            r, src = s.recvfrom(1500)
            i = (r[0] & 15) * 4
            if src[0] == ip and r[i] == 0 and struct.unpack('!H', r[i + 4:i + 6])[0] == ident:
                return (time.monotonic() - t0) * 1000
    except OSError:
        return None
    finally:
        s.close()


def median(v):
    v = sorted(v)
    return None if not v else v[len(v) // 2] if len(v) % 2 else (v[len(v) // 2 - 1] + v[len(v) // 2]) / 2


def echo(host, p):
    u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    u.bind((host, p))
    while True:
        d, src = u.recvfrom(2048)
        u.sendto(d, src)


class Handler(BaseHTTPRequestHandler):
    node = None

    def reply(self, obj):
        body = json.dumps(obj, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.node or self.path.rstrip('/') != '/ticket':
            return self.reply({'error': 'Неизвестный запрос ' + self.path})
        if not nodes:
            return self.reply({'error': 'Нет узлов', 'code': 'no_nodes'})
        t = secrets.token_hex(16)
        tokens.add(t)
        self.reply({'token': t, 'nodes': nodes})

    def do_POST(self):
        n = self.node
        try:
            req = json.loads(self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8') or '{}')
        except ValueError:
            req = {}
        if not n:
            return self.reply({'error': 'Неизвестный запрос ' + self.path})
        if req.get('token') not in tokens:
            return self.reply({'error': 'пропуск не принят'})
        if self.path == '/probe':
            count = max(1, min(10, int(req.get('count') or 4)))
            ms = []
            for t in req.get('targets') or []:
                ms.append(median([x for x in (ping(str(t.get('Ip'))) for _ in range(count)) if x is not None]))
            return self.reply({'ms': ms})
        if self.path == '/up':
            peers[n['id']] = peers.get(n['id'], 1) + 1
            conf = ('[Interface]\r\nPrivateKey = %s\r\nAddress = 10.77.0.%d/32\r\nJc = 4\r\nJmin = 40\r\nJmax = 70\r\n'
                    '[Peer]\r\nPublicKey = %s\r\nEndpoint = %s:%d\r\nPersistentKeepalive = 25\r\n'
                    % (key(), peers[n['id']], pubs.setdefault(n['id'], key()), n['host'], n['port']))
            return self.reply({'config': conf})
        self.reply({'error': 'Неизвестный запрос ' + self.path})

    def log_message(self, fmt, *a):
        sys.stderr.write('relay: ' + (fmt % a) + '\n')


def serve(host, p, node):
    h = type('H', (Handler,), {'node': node})
    srv = ThreadingHTTPServer((host, p), h)
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    return srv


for n in nodes:
    for p in (n['api'], n['port']):
        threading.Thread(target=echo, args=(n['host'], p), daemon=True).start()
    serve(n['host'], n['api'], n)
srv = serve('127.0.0.1', port, None)
print(srv.server_address[1], flush=True)
threading.Event().wait()
