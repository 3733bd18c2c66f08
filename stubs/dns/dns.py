#!/usr/bin/env python3
# Stand-in for the public DNS resolvers that DnsProbe.Measure queries (Cloudflare, Google, ... on UDP 53).
# A small resolver on loopback: with EVRABEX_DNS=<a.b.c> the program queries <a.b.c>.1, .3, .5 ... instead.
# Usage: dns.py HOSTS [PORT]  (port 53 by default; binding it needs root)
# HOSTS: "listen <addr> <delay ms>" lines say where to answer and how slowly (an address not listed is a
# silent resolver); other lines are hosts(5) lines "<ipv4> <name> ...". A queries for a listed name get its
# addresses, a name not listed gets NXDOMAIN. Prints "ready" once every socket is bound.
import socket, struct, sys, threading, time, select

def load(path):
    listen, names = [], {}
    for line in open(path):
        f = line.split('#')[0].split()
        if not f: continue
        if f[0] == 'listen': listen.append((f[1], float(f[2]) / 1000))
        else:
            for n in f[1:]: names.setdefault(n.lower().rstrip('.'), []).append(f[0])
    return listen, names

def answer(q, names):
    if len(q) < 12: return None
    qd = struct.unpack('>H', q[4:6])[0]
    i, labels = 12, []
    while i < len(q) and q[i]:
        labels.append(q[i + 1:i + 1 + q[i]].decode('ascii', 'replace')); i += 1 + q[i]
    if qd != 1 or i + 5 > len(q): return q[:2] + b'\x81\x81' + q[4:12]              # FORMERR
    qtype = struct.unpack('>H', q[i + 1:i + 3])[0]
    question = q[12:i + 5]
    addrs = names.get('.'.join(labels).lower())
    rd = q[2] & 1
    if addrs is None:                                                                 # NXDOMAIN
        return q[:2] + bytes([0x80 | rd, 0x83]) + struct.pack('>HHHH', 1, 0, 0, 0) + question
    recs = [b'\xc0\x0c' + struct.pack('>HHIH', 1, 1, 300, 4) + socket.inet_aton(a) for a in addrs] if qtype == 1 else []
    return q[:2] + bytes([0x80 | rd, 0x80]) + struct.pack('>HHHH', 1, len(recs), 0, 0) + question + b''.join(recs)

def main():
    listen, names = load(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 53
    socks = {}
    for addr, delay in listen:
        s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        s.bind((addr, port)); socks[s] = delay
    print('ready', flush=True)
    while True:
        for s in select.select(list(socks), [], [])[0]:
            q, peer = s.recvfrom(512)
            r = answer(q, names)
            if r is not None: threading.Timer(socks[s], s.sendto, (r, peer)).start()

if __name__ == '__main__':
    main()
