#!/usr/bin/python3
"""SQL Server stand-in (stub): answers SQL Server clients in TDS 7.4 on 127.0.0.1 and hands each
statement on to PostgreSQL.

Made for the service's own client, Mono's System.Data.SqlClient, with EF6 on top: pre-login
without encryption, login, SQL batches, RPC sp_executesql, transaction manager requests and
result sets whose column types give the CLR types of the entities. The login's user, password
and database are those of the PostgreSQL database. Only the SQL Server spellings that the
service sends are rewritten for PostgreSQL.

Usage: tds_server.py [port] [postgres host]   (defaults 14330, 127.0.0.1)
"""
import decimal
import re
import socketserver
import struct
import sys

import psycopg2

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 14330
PG_HOST = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive
SELECT, INSERT, UPDATE = 0xC1, 0xC3, 0xC5
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20

# What the service's SQL needs from PostgreSQL beyond what it has: EF compares bit columns
# with 1 and 0.
PG_SETUP = """
do $$ begin
    create schema tds_stub;
    create function tds_stub.int_eq_bool(int, boolean) returns boolean language sql immutable
        as 'select ($1 <> 0) = $2';
    create operator tds_stub.= (leftarg = int, rightarg = boolean, function = tds_stub.int_eq_bool);
    create function tds_stub.bool_eq_int(boolean, int) returns boolean language sql immutable
        as 'select $1 = ($2 <> 0)';
    create operator tds_stub.= (leftarg = boolean, rightarg = int, function = tds_stub.bool_eq_int);
exception when duplicate_schema or unique_violation then null;
end $$;
set search_path = "$user", public, tds_stub
"""


# ---- SQL Server spellings to PostgreSQL ----

def top_to_limit(sql):
    """TOP (n) after SELECT becomes LIMIT n at the end of the same (sub)query."""
    while True:
        m = re.search(r"\bTOP\s*\((\d+)\)\s*", sql, re.I)
        if not m:
            return sql
        depth, end = 0, len(sql)
        for i in range(m.end(), len(sql)):
            depth += {"(": 1, ")": -1}.get(sql[i], 0)
            if depth < 0:
                end = i
                break
        sql = sql[:m.start()] + sql[m.end():end] + " LIMIT " + m.group(1) + sql[end:]


def outside_strings(sql, func):
    """Applies func to the parts of sql that are not string literals or comments."""
    parts = re.split(r"('(?:[^']|'')*'|--[^\n]*)", sql)
    return "".join(p if i % 2 else func(p) for i, p in enumerate(parts))


def rewrite(sql, has_params):
    """Returns the PostgreSQL statements for one SQL Server command text."""
    sql = re.sub(r"serverproperty\('EngineEdition'\)", "3", sql, flags=re.I)
    # EF's insert that reads back the identity: INSERT ... SELECT [ID] FROM ... scope_identity()
    sql = re.sub(r"\s+SELECT\s+\[(\w+)\]\s+FROM\s+\[dbo\]\.\[\w+\]\s+WHERE\s+@@ROWCOUNT\s*>\s*0\s+AND\s+"
                 r"\[\w+\]\s*=\s*scope_identity\(\)", r' RETURNING [\1] AS "\1"', sql, flags=re.I)
    # insert ... output inserted.col values (...)
    m = re.search(r"\s+output\s+inserted\.(\w+)\s+", sql, re.I)
    if m:
        sql = sql[:m.start()] + " " + sql[m.end():].rstrip() + " RETURNING " + m.group(1)
    sql = re.sub(r"^\s*INSERT\s+(?!INTO\b)", "INSERT INTO ", sql, flags=re.I)
    sql = re.sub(r"^(\s*select\s+\*\s+from\s+\w+)\s*$", r"\1 order by 1", sql, flags=re.I)

    def code(part):
        part = part.replace("[dbo].", "")
        part = re.sub(r"\[(\w+)\]", lambda m: '"' + m.group(1).lower() + '"', part)
        part = re.sub(r"(?<!\w)N$", "", part)  # N'...' literals
        if has_params:
            part = re.sub(r"@(\w+)", r"%(\1)s", part)
        # statements end at ";" or where a line starts another one
        return re.sub(r";|\n\s*(?=(?:update|insert|delete)\b)", "\0", part, flags=re.I)

    if has_params:
        sql = sql.replace("%", "%%")
    sql = outside_strings(top_to_limit(sql), code)
    return [s for s in sql.split("\0") if re.sub(r"--[^\n]*", "", s).strip()]


# ---- reading requests ----

class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def ucs2(self, chars):
        return self.take(chars * 2).decode("utf-16-le")

    def skip_all_headers(self):
        self.take(self.unpack("I") - 4)

    def plp(self):
        total = self.unpack("Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.unpack("I")
            if n == 0:
                return out
            out += self.take(n)

    def value(self):
        """One RPC parameter: TYPE_INFO then its value."""
        t = self.unpack("B")
        if t in (0x26, 0x68, 0x6A, 0x6C, 0x6D):  # INTN, BITN, DECIMALN, NUMERICN, FLTN
            self.unpack("B")
            scale = self.take(2)[1] if t in (0x6A, 0x6C) else 0
            n = self.unpack("B")
            raw = self.take(n)
            if n == 0:
                return None
            if t == 0x26:
                return int.from_bytes(raw, "little", signed=True)
            if t == 0x68:
                return raw[0] != 0
            if t == 0x6D:
                return struct.unpack("<d" if n == 8 else "<f", raw)[0]
            number = decimal.Decimal(int.from_bytes(raw[1:], "little")).scaleb(-scale)
            return number if raw[0] else -number
        if t in (0xE7, 0xA7, 0xEF, 0xAF):  # NVARCHAR, VARCHAR, NCHAR, CHAR
            maxlen = self.unpack("H")
            self.take(5)
            if maxlen == 0xFFFF:
                raw = self.plp()
            else:
                n = self.unpack("H")
                raw = None if n == 0xFFFF else self.take(n)
        elif t in (0x63, 0x23):  # NTEXT, TEXT
            self.unpack("I")
            self.take(5)
            n = self.unpack("I")
            raw = None if n == 0xFFFFFFFF else self.take(n)
        else:
            fixed = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8}
            if t not in fixed:
                raise ValueError("parameter type 0x%02x not supported" % t)
            raw = self.take(fixed[t])
            return raw[0] != 0 if t == 0x32 else int.from_bytes(raw, "little", signed=True)
        if raw is None:
            return None
        return raw.decode("utf-16-le" if t in (0xE7, 0xEF, 0x63) else "latin-1")


# ---- writing responses ----

def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(status, count=0, cmd=0, token=0xFD):
    return struct.pack("<BHHQ", token, status, cmd, count)


def error(message):
    body = (struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
            + b_varchar("") + b_varchar("") + struct.pack("<i", 1))
    return b"\xAA" + struct.pack("<H", len(body)) + body


def column(col, values):
    """TYPE_INFO of one result column, typed by PostgreSQL's column type, with a writer for its
    values and the bytes of its NULL."""
    oid = col.type_code
    if oid == 16:
        return b"\x68\x01", lambda v: b"\x01" + bytes([v]), b"\x00"
    if oid in (20, 21, 23):
        size = {20: 8, 21: 2, 23: 4}[oid]
        return bytes([0x26, size]), lambda v: bytes([size]) + v.to_bytes(size, "little", signed=True), b"\x00"
    if oid == 1700:
        scale = col.scale if col.scale is not None and col.scale <= 38 else max(
            [-v.as_tuple().exponent for v in values if v is not None] + [0])
        return (bytes([0x6A, 17, 38, scale]),
                lambda v: (b"\x11" + (b"\x01" if v >= 0 else b"\x00")
                           + int(abs(v).scaleb(scale).to_integral_value()).to_bytes(16, "little")),
                b"\x00")
    if oid in (700, 701):
        return b"\x6D\x08", lambda v: b"\x08" + struct.pack("<d", v), b"\x00"
    if any(v is not None and len(str(v)) > 4000 for v in values):  # NVARCHAR(MAX), sent as PLP
        return (b"\xE7\xFF\xFF" + COLLATION,
                lambda v: struct.pack("<QI", len(str(v)) * 2, len(str(v)) * 2) + str(v).encode("utf-16-le")
                + b"\x00" * 4,
                b"\xFF" * 8)
    return (b"\xE7\x40\x1F" + COLLATION,
            lambda v: struct.pack("<H", len(str(v)) * 2) + str(v).encode("utf-16-le"), b"\xFF\xFF")


def result_set(description, rows):
    """COLMETADATA and ROW tokens."""
    out = b"\x81" + struct.pack("<H", len(description))
    columns = []
    for i, col in enumerate(description):
        type_info, write, null = column(col, [r[i] for r in rows])
        out += struct.pack("<IH", 0, 1) + type_info + b_varchar(col.name)
        columns.append((write, null))
    for r in rows:
        out += b"\xD1" + b"".join(null if v is None else write(v) for v, (write, null) in zip(r, columns))
    return out


# ---- one client connection ----

class Session(socketserver.BaseRequestHandler):
    pg = None
    in_transaction = False
    transaction_id = 0
    packet_size = 4096

    def handle(self):
        try:
            while True:
                kind, status, data = self.receive()
                if status & 0x18 and self.pg is not None:  # reset connection: what is open rolls back
                    self.pg.rollback()
                    self.in_transaction = False
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    self.login(data)
                elif kind == 0x01:
                    r = Reader(data)
                    r.skip_all_headers()
                    self.send(self.run(r.ucs2((len(data) - r.pos) // 2), {}, 0xFD))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x0E:
                    self.send(self.transaction(data))
                elif kind == 0x06:  # attention
                    self.send(done(DONE_ATTN))
        except (ConnectionError, EOFError):
            pass
        finally:
            if self.pg is not None:
                self.pg.close()

    def receive(self):
        data, first_status = b"", None
        while True:
            header = self.exact(8)
            kind, status, length = struct.unpack(">BBH", header[:4])
            first_status = status if first_status is None else first_status
            data += self.exact(length - 8)
            if status & 0x01:
                return kind, first_status, data

    def exact(self, n):
        out = b""
        while len(out) < n:
            chunk = self.request.recv(n - len(out))
            if not chunk:
                raise EOFError
            out += chunk
        return out

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, (n + 1) % 256, 0)
                                 + chunk)

    def prelogin(self):
        # VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off
        options = [(0, bytes([12, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        offset, head, body = 5 * len(options) + 1, b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xFF" + body

    def login(self, data):
        def field(k):
            offset, chars = struct.unpack_from("<HH", data, 36 + 4 * k)
            return data[offset:offset + 2 * chars]

        user = field(1).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(2)).decode("utf-16-le")
        database = field(8).decode("utf-16-le")
        self.packet_size = min(struct.unpack_from("<I", data, 8)[0] or 4096, 32767)
        try:
            self.pg = psycopg2.connect(host=PG_HOST, user=user, password=password, dbname=database)
            self.pg.cursor().execute(PG_SETUP)
            self.pg.commit()
        except psycopg2.Error as e:
            self.send(error("Login failed: " + str(e).strip()) + done(DONE_ERROR))
            raise EOFError
        ack = b"\x01\x74\x00\x00\x04" + b_varchar("SQL Server stand-in") + bytes([12, 0, 0, 0])
        size = b_varchar(str(self.packet_size))
        self.send(envchange(1, b_varchar(database), b_varchar("master"))
                  + envchange(7, b"\x05" + COLLATION, b"\x00")
                  + envchange(4, size, size)
                  + b"\xAD" + struct.pack("<H", len(ack)) + ack
                  + done(0))

    def rpc(self, data):
        r = Reader(data)
        r.skip_all_headers()
        n = r.unpack("H")
        proc = r.unpack("H") if n == 0xFFFF else r.ucs2(n)
        r.unpack("H")
        params = []
        while r.pos < len(data):
            name = r.ucs2(r.unpack("B"))
            r.unpack("B")
            params.append((name.lstrip("@"), r.value()))
        if proc not in (10, "sp_executesql"):
            return error("Procedure %s is not supported" % proc) + done(DONE_ERROR)
        return (self.run(params[0][1], dict(params[2:]), 0xFF)
                + b"\x79" + struct.pack("<i", 0) + done(0, token=0xFE))

    def run(self, sql, params, done_token):
        out, cursor = b"", self.pg.cursor()
        try:
            statements = rewrite(sql, bool(params))
            for n, statement in enumerate(statements):
                cursor.execute(statement, params or None)
                if cursor.description:
                    out += result_set(cursor.description, cursor.fetchall())
                command = {"select": SELECT, "insert": INSERT, "update": UPDATE}.get(statement.split()[0].lower(), 0)
                more = DONE_MORE if n < len(statements) - 1 or done_token != 0xFD else 0
                out += done(DONE_COUNT | more, max(cursor.rowcount, 0), command, done_token)
            if not self.in_transaction:
                self.pg.commit()
            return out
        except (psycopg2.Error, ValueError) as e:
            if not self.in_transaction:
                self.pg.rollback()
            return out + error(str(e).strip()) + done(DONE_ERROR | (DONE_MORE if done_token != 0xFD else 0),
                                                     token=done_token)

    def transaction(self, data):
        r = Reader(data)
        r.skip_all_headers()
        request = r.unpack("H")
        descriptor = b"\x08" + struct.pack("<Q", self.transaction_id)
        if request == 5:  # begin
            self.transaction_id += 1
            self.in_transaction = True
            return envchange(8, b"\x08" + struct.pack("<Q", self.transaction_id), b"\x00") + done(0)
        if request in (7, 8):  # commit, rollback
            (self.pg.commit if request == 7 else self.pg.rollback)()
            self.in_transaction = False
            return envchange(9 if request == 7 else 10, b"\x00", descriptor) + done(0)
        return error("Transaction request %d is not supported" % request) + done(DONE_ERROR)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    Server(("127.0.0.1", PORT), Session).serve_forever()
