#!/usr/bin/env python3
"""Stand-in for the SQL Server that holds the database U341_Install.

It speaks enough TDS 7.4 for Mono's managed SqlClient: PRELOGIN (no encryption), LOGIN7 (any
user and password), SQL batches and the sp_executesql RPC that parameters bring. Each statement
is handed to an in-memory SQLite database made from the schema file, attached as "dbo".
Results carry int and string columns; a failed statement comes back as an SQL error.

    python3 stubs/tds_server.py PORT SCHEMA.sql
"""
import socketserver
import sqlite3
import struct
import sys
import threading

PACKET = 4096
COLLATION = b"\x09\x04\xd0\x00\x34"
lock = threading.Lock()
db = None


def bvarchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def usvarchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done(token, status, count=0, command=0xC1):
    return struct.pack("<BHHQ", token, status, command, count)


def prelogin_reply():
    options = [(0, b"\x0b\x00\x00\x00\x00\x00"), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
    offset, head, body = len(options) * 5 + 1, b"", b""
    for token, data in options:
        head += struct.pack(">BHH", token, offset + len(body), len(data))
        body += data
    return head + b"\xff" + body


def login_reply():
    def envchange(kind, new, old):
        data = bytes([kind]) + new + old
        return struct.pack("<BH", 0xE3, len(data)) + data
    ack = b"\x01" + b"\x74\x00\x00\x04" + bvarchar("U341 stand-in") + b"\x0b\x00\x00\x00"
    return (envchange(1, bvarchar("U341_Install"), bvarchar("master")) + envchange(7, b"\x05" + COLLATION, b"\x00")
            + envchange(4, bvarchar(str(PACKET)), bvarchar(str(PACKET)))
            + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0))


def error(message):
    data = struct.pack("<iBB", 50000, 1, 16) + usvarchar(message) + bvarchar("") + bvarchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(data)) + data


def results(cursor):
    """COLMETADATA and ROWs for a SELECT; a column is int when its first non-null value is."""
    rows = cursor.fetchall()
    ints = []
    meta = struct.pack("<BH", 0x81, len(cursor.description))
    for i, col in enumerate(cursor.description):
        values = [r[i] for r in rows if r[i] is not None]
        ints.append(bool(values) and isinstance(values[0], int))
        meta += struct.pack("<IH", 0, 0x01)
        meta += b"\x26\x04" if ints[i] else b"\xe7\x40\x1f" + COLLATION
        meta += bvarchar(col[0])
    out = meta
    for r in rows:
        out += b"\xd1"
        for v, isint in zip(r, ints):
            if v is None:
                out += b"\x00" if isint else b"\xff\xff"
            elif isint:
                out += b"\x04" + struct.pack("<i", v)
            else:
                s = str(v).encode("utf-16-le")
                out += struct.pack("<H", len(s)) + s
    return out, len(rows)


def execute(sql, params, token):
    """Runs one statement; token is DONE for a batch, DONEINPROC inside an RPC."""
    with lock:
        try:
            cursor = db.execute(sql, params)
        except sqlite3.Error as e:
            return error(str(e)) + done(token, 0x02)
        if cursor.description is None:
            return done(token, 0x10, max(cursor.rowcount, 0), 0xC3)
        out, count = results(cursor)
        return out + done(token, 0x10, count)


def skip_headers(data):
    return data[struct.unpack_from("<I", data, 0)[0]:]


def read_value(data, pos):
    """Reads one RPC parameter's TYPE_INFO and value; returns (value, new position)."""
    kind = data[pos]
    pos += 1
    if kind == 0x26:
        pos += 1
        size = data[pos]
        value = int.from_bytes(data[pos + 1:pos + 1 + size], "little", signed=True) if size else None
        return value, pos + 1 + size
    if kind in (0xE7, 0xA7):
        maxlen = struct.unpack_from("<H", data, pos)[0]
        pos += 7
        codec = "utf-16-le" if kind == 0xE7 else "latin-1"
        if maxlen == 0xFFFF:
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b""
            while True:
                size = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if size == 0:
                    return raw.decode(codec), pos
                raw += data[pos:pos + size]
                pos += size
        size = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        if size == 0xFFFF:
            return None, pos
        return data[pos:pos + size].decode(codec), pos + size
    raise ValueError("parameter type 0x%02x is not supported" % kind)


def rpc(data):
    data = skip_headers(data)
    if struct.unpack_from("<H", data, 0)[0] != 0xFFFF or struct.unpack_from("<H", data, 2)[0] != 10:
        return error("only sp_executesql is supported") + done(0xFD, 0x02)
    pos, values = 6, []
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le")
        value, pos = read_value(data, pos + 2 + 2 * data[pos])
        values.append((name.lstrip("@"), value))
    params = dict(values[2:])
    return execute(values[0][1], params, 0xFF) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0)


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        kind, message = None, b""
        while True:
            head = self.read(8)
            if head is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", head[:4])
            message += self.read(length - 8)
            if status & 0x01:
                return kind, message

    def read(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        step = PACKET - 8
        for i in range(0, max(len(payload), 1), step):
            part = payload[i:i + step]
            last = i + step >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin_reply())
            elif kind == 0x10:
                self.send(login_reply())
            elif kind == 0x01:
                self.send(execute(skip_headers(message).decode("utf-16-le"), {}, 0xFD))
            elif kind == 0x03:
                try:
                    self.send(rpc(message))
                except ValueError as e:
                    self.send(error(str(e)) + done(0xFD, 0x02))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20))


def main():
    global db
    port, schema = int(sys.argv[1]), sys.argv[2]
    uri = "file:U341_Install?mode=memory&cache=shared"
    tables = sqlite3.connect(uri, uri=True)
    with open(schema) as f:
        tables.executescript(f.read())
    # Unqualified names find the tables in "dbo" too, since the main database has none.
    db = sqlite3.connect("file::memory:", uri=True, isolation_level=None, check_same_thread=False)
    db.execute("ATTACH DATABASE ? AS dbo", (uri,))
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    print("listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
