#!/usr/bin/env python3
# Stand-in for AmneziaWG for Windows, the tunnel program that Relay (src/Relay.cs) drives; on PATH as
# stubs/bin/amneziawg.exe (/installtunnelservice <file.conf>, /uninstalltunnelservice <name>) and
# stubs/bin/awg.exe (show <name> [dump|allowed-ips], set <name> peer <key> allowed-ips [+|-]cidr,...).
# It makes no network device and routes nothing: a tunnel is a state file (~/.evrabex-tunnel/<name>.json,
# or $EVRABEX_TUNNEL_DIR) holding its address, peer, endpoint, routes (AllowedIPs) and counters. Every
# "show" sends one handshake datagram to the peer's endpoint (the relay stand-in echoes it), counting the
# bytes both ways and the time of the last answered handshake.
import fcntl, json, os, socket, sys, time

d = os.environ.get('EVRABEX_TUNNEL_DIR') or os.path.expanduser('~/.evrabex-tunnel')
os.makedirs(d, exist_ok=True)
a = sys.argv[1:]


def path(name):
    return os.path.join(d, name + '.json')


def fail(msg):
    sys.stderr.write(msg + '\n')
    sys.exit(1)


def load(name):
    if not os.path.exists(path(name)):
        fail('Unable to access interface: No such file or directory')
    f = open(path(name), 'r+')
    fcntl.flock(f, fcntl.LOCK_EX)
    return f, json.load(f)


def save(f, t):
    f.seek(0); f.truncate(); json.dump(t, f); f.close()


def handshake(t):
    host, port = t['endpoint'].rsplit(':', 1)
    u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    u.settimeout(0.5)
    try:
        u.sendto(b'\1' + bytes(147), (host, int(port)))
        t['tx'] += 148
        t['rx'] += len(u.recvfrom(2048)[0])
        t['handshake'] = int(time.time())
    except OSError:
        pass


if a[:1] == ['/installtunnelservice'] and len(a) == 2:
    t = {'ips': [], 'rx': 0, 'tx': 0, 'handshake': 0}
    for line in open(a[1], encoding='utf-8'):
        k, _, v = line.partition('=')
        k, v = k.strip(), v.strip()
        if k in ('Address', 'PublicKey', 'Endpoint'):
            t[k.lower()] = v
        elif k == 'AllowedIPs':
            t['ips'] = [x.strip() for x in v.split(',') if x.strip()]
    if 'publickey' not in t or 'endpoint' not in t:
        fail('Invalid configuration')
    name = os.path.splitext(os.path.basename(a[1].replace('\\', '/')))[0]
    with open(path(name), 'w') as f:
        json.dump(t, f)
elif a[:1] == ['/uninstalltunnelservice'] and len(a) == 2:
    if not os.path.exists(path(a[1])):
        fail('Tunnel service does not exist')
    os.remove(path(a[1]))
elif a[:1] == ['show'] and len(a) in (2, 3):
    f, t = load(a[1])
    handshake(t)
    what = a[2] if len(a) == 3 else ''
    ips = ','.join(t['ips']) or '(none)'
    if what == 'dump':
        print('(hidden)\t(hidden)\toff\toff')
        print('\t'.join([t['publickey'], '(none)', t['endpoint'], ips, str(t['handshake']), str(t['rx']), str(t['tx']), '25']))
    elif what == 'allowed-ips':
        print(t['publickey'] + '\t' + ' '.join(t['ips']))
    else:
        print('interface: %s\n  address: %s\n\npeer: %s\n  endpoint: %s\n  allowed ips: %s\n  transfer: %d B received, %d B sent'
              % (a[1], t.get('address'), t['publickey'], t['endpoint'], ips.replace(',', ', '), t['rx'], t['tx']))
    save(f, t)
elif a[:1] == ['set'] and len(a) == 6 and a[2] == 'peer' and a[4] == 'allowed-ips':
    f, t = load(a[1])
    if a[3] != t['publickey']:
        fail('No such peer')
    items = [x.strip() for x in a[5].split(',') if x.strip()]
    if not all(x[0] in '+-' for x in items):
        t['ips'] = []
    for x in items:
        c = x.lstrip('+-')
        if x[0] == '-':
            t['ips'] = [i for i in t['ips'] if i != c]
        elif c not in t['ips']:
            t['ips'].append(c)
    save(f, t)
else:
    fail('Usage: amneziawg.exe /installtunnelservice <file> | /uninstalltunnelservice <name>; '
         'awg.exe show <name> [dump|allowed-ips] | set <name> peer <key> allowed-ips <list>')
