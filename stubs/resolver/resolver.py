#!/usr/bin/env python3
"""Stand-in for the vendor's filtering resolvers (not the real service), for runs and tests here.

Usage: resolver.py SETTINGS.json
Settings: listen (loopback addresses), port (53), tls_port (853), tls_name (the AuthName its
certificate is made for at start, in cert_folder; with mono_trust the certificate is put in Mono's
user trust store, so the agent's DNS-over-TLS client trusts it), ping_name, and records {"name": {"A": [...],
"AAAA": [...], "TXT": [...]}}. Answers A/AAAA/TXT from the records, NXDOMAIN otherwise; for the
probe name it echoes the EDNS0 options it got, one TXT per option, and a TXT "client_id <id>" with
the id read from option 65012 (no option, no such TXT). Each query's options are logged to stderr.
"""
import json, os, socket, socketserver, ssl, struct, subprocess, sys, threading, uuid

SETTINGS = json.load(open(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "settings.json")))
TYPES = {"A": 1, "TXT": 16, "AAAA": 28}


def read_name(data, offset):
    labels, jumped, end = [], False, offset
    while True:
        length = data[offset]
        if length & 0xC0 == 0xC0:
            if not jumped:
                end = offset + 2
            offset, jumped = (length & 0x3F) << 8 | data[offset + 1], True
            continue
        if length == 0:
            return ".".join(labels), (end if jumped else offset + 1)
        labels.append(data[offset + 1:offset + 1 + length].decode())
        offset += 1 + length


def encode_name(name):
    return b"".join(bytes([len(p)]) + p.encode() for p in name.strip(".").split(".") if p) + b"\0"


def record(name, rtype, rdata, ttl=60):
    return encode_name(name) + struct.pack(">HHIH", rtype, 1, ttl, len(rdata)) + rdata


def txt(text):
    raw = text.encode()
    return b"".join(bytes([len(raw[i:i + 255])]) + raw[i:i + 255] for i in range(0, max(len(raw), 1), 255))


def answer(query):
    tid, flags, qd, an, ns, ar = struct.unpack(">HHHHHH", query[:12])
    name, offset = read_name(query, 12)
    qtype, qclass = struct.unpack(">HH", query[offset:offset + 4])
    question = query[12:offset + 4]
    offset += 4
    options, edns = [], False
    for _ in range(an + ns + ar):
        _, offset = read_name(query, offset)
        rtype, rclass, rttl, length = struct.unpack(">HHIH", query[offset:offset + 10])
        rdata = query[offset + 10:offset + 10 + length]
        offset += 10 + length
        if rtype == 41:
            edns, i = True, 0
            while i + 4 <= len(rdata):
                code, olen = struct.unpack(">HH", rdata[i:i + 4])
                options.append((code, rdata[i + 4:i + 4 + olen]))
                i += 4 + olen
    sys.stderr.write(f"resolver: {name} type {qtype} options {[(c, d.hex()) for c, d in options]}\n")

    answers, rcode = [], 0
    if name.lower() == SETTINGS["ping_name"].lower() and qtype == 16:
        answers = [record(name, 16, txt(f"option {c} {d.hex()}")) for c, d in options]
        client = [d for c, d in options if c == 65012 and len(d) == 16]
        if client:
            answers.append(record(name, 16, txt(f"client_id {uuid.UUID(bytes_le=client[0])}")))
    else:
        entry = {k.lower(): v for k, v in SETTINGS.get("records", {}).items()}.get(name.lower().rstrip("."))
        if entry is None:
            rcode = 3
        for rtype_name, values in (entry or {}).items():
            rtype = TYPES[rtype_name.upper()]
            if rtype == qtype:
                for value in values:
                    family = socket.AF_INET if rtype == 1 else socket.AF_INET6
                    answers.append(record(name, rtype, txt(value) if rtype == 16 else socket.inet_pton(family, value)))
    opt = b""
    if edns:
        rdata = b"".join(struct.pack(">HH", c, len(d)) + d for c, d in options) if name.lower() == SETTINGS["ping_name"].lower() else b""
        opt = b"\0" + struct.pack(">HHIH", 41, 4096, 0, len(rdata)) + rdata
    header = struct.pack(">HHHHHH", tid, 0x8180 | (flags & 0x0100) | rcode, 1, len(answers), 0, 1 if edns else 0)
    return header + question + b"".join(answers) + opt


class Udp(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        sock.sendto(answer(data), self.client_address)


class Tcp(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            head = self.rfile.read(2)
            if len(head) < 2:
                return
            reply = answer(self.rfile.read(struct.unpack(">H", head)[0]))
            self.wfile.write(struct.pack(">H", len(reply)) + reply)


class Tls(Tcp):
    def setup(self):
        self.request = CONTEXT.wrap_socket(self.request, server_side=True)
        super().setup()


class ThreadingUdp(socketserver.ThreadingMixIn, socketserver.UDPServer):
    allow_reuse_address = True


class ThreadingTcp(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True


def make_certificate():
    """A self-signed certificate for tls_name, made at start; the README says how Mono trusts it."""
    folder = SETTINGS.get("cert_folder", "/tmp/resolver-cert")
    os.makedirs(folder, exist_ok=True)
    cert, key = os.path.join(folder, "resolver.crt"), os.path.join(folder, "resolver.key")
    name = SETTINGS["tls_name"]
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", f"/CN={name}",
                    "-addext", f"subjectAltName=DNS:{name}", "-addext", "basicConstraints=critical,CA:TRUE",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    if SETTINGS.get("mono_trust"):
        # Mono's TLS (BTLS) trusts the PEM certificates in its user store named <subject hash>.0.
        store = os.path.expanduser("~/.config/.mono/new-certs/Trust")
        os.makedirs(store, exist_ok=True)
        digest = subprocess.run(["openssl", "x509", "-noout", "-subject_hash", "-in", cert], check=True, capture_output=True, text=True).stdout.strip()
        with open(cert) as source, open(os.path.join(store, digest + ".0"), "w") as target:
            target.write(source.read())
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context, cert


if __name__ == "__main__":
    CONTEXT, cert_path = make_certificate()
    servers = []
    for address in SETTINGS["listen"]:
        servers += [ThreadingUdp((address, SETTINGS.get("port", 53)), Udp), ThreadingTcp((address, SETTINGS.get("port", 53)), Tcp)]
        servers.append(ThreadingTcp((address, SETTINGS.get("tls_port", 853)), Tls))
    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"resolver listening on {', '.join(SETTINGS['listen'])}; certificate {cert_path}", flush=True)
    threading.Event().wait()
