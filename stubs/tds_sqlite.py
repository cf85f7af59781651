#!/usr/bin/env python3
"""Stand-in for SQL Server, for this site only: speaks the TDS 7.4 wire protocol as Mono's SqlClient uses it
(pre-login without TLS, login, SQL batches, attention) and hands each statement to SQLite.
Usage: tds_sqlite.py SCHEMA.sql DATA.db [PORT]; the SQLite file is made from the schema when it is new.
Every column comes back as NVARCHAR; rows, counts and errors are SQLite's own."""
import os, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive


def utf16(text):
    return text.encode("utf-16-le")


def b_varchar(text):
    return bytes([len(text)]) + utf16(text)


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def message(self):
        kind, data, last = None, b"", False
        while not last:
            kind, status, length = struct.unpack(">BBH", self.read(4))
            self.read(4)
            data += self.read(length - 8)
            last = status & 1
        return kind, data

    def send(self, data):
        for i in range(0, max(len(data), 1), 4088):
            part = data[i:i + 4088]
            last = 1 if i + 4088 >= len(data) else 0
            self.request.sendall(struct.pack(">BBHHBB", 4, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        db = sqlite3.connect(sys.argv[2], isolation_level=None)
        try:
            while True:
                kind, data = self.message()
                if kind == 0x12:
                    self.send(prelogin())
                elif kind == 0x10:
                    self.send(login())
                elif kind == 0x01:
                    self.send(batch(db, data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le")))
                elif kind == 0x06:
                    self.send(done(0x20))
        except (EOFError, ConnectionError):
            pass
        finally:
            db.close()


def prelogin():
    options = [(0, bytes([15, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, bytes(4)), (4, b"\x00")]
    head, body, offset = b"", b"", 5 * len(options) + 1
    for token, value in options:
        head += struct.pack(">BHH", token, offset + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login():
    env = bytes([7, 5]) + COLLATION + b"\x00"
    ack = bytes([1, 0x74, 0, 0, 4]) + b_varchar("tds_sqlite") + bytes([15, 0, 0, 0])
    return (struct.pack("<BH", 0xE3, len(env)) + env + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0))


def batch(db, sql):
    try:
        cursor = db.execute(sql)
    except sqlite3.Error as e:
        text = str(e)
        error = struct.pack("<iBBH", 50000, 1, 16, len(text)) + utf16(text) + b_varchar("tds_sqlite") + b"\x00" + bytes(4)
        return struct.pack("<BH", 0xAA, len(error)) + error + done(0x02)
    if cursor.description is None:
        return done(0x10, max(cursor.rowcount, 0))
    out = struct.pack("<BH", 0x81, len(cursor.description))
    for column in cursor.description:
        out += struct.pack("<IHBH", 0, 1, 0xE7, 8000) + COLLATION + b_varchar(column[0])
    rows = cursor.fetchall()
    for row in rows:
        out += b"\xd1"
        for value in row:
            if value is None:
                out += b"\xff\xff"
            else:
                text = utf16(str(value))
                out += struct.pack("<H", len(text)) + text
    return out + done(0x10, len(rows))


if __name__ == "__main__":
    if not os.path.exists(sys.argv[2]):
        sqlite3.connect(sys.argv[2]).executescript(open(sys.argv[1], encoding="utf-8").read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    port = int(sys.argv[3]) if len(sys.argv) > 3 else 1433
    socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler).serve_forever()
