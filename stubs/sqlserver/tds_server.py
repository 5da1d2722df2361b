#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the POS auto-updater on machines without one.

A small TDS 7.4 server (standard library only) that keeps each database in a SQLite file
<data>/<name>.db. It logs in one user, runs batches and sp_executesql through SQLite, handles
USE and BACKUP DATABASE itself, and carries the POS database's SP_AUTO_UPDATE procedure.
The POS database named by --database is created at the first start from posdb.sql beside this file.
Like SQL Server's Browser, it answers the broadcast that lists the servers, on UDP --browser-port.

    python3 stubs/sqlserver/tds_server.py --port 1433 --data DIR --database POSDB
"""
import argparse
import datetime
import os
import re
import socket
import socketserver
import sqlite3
import struct
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
LIVE = {}  # connection handler -> (host name, database), for FindPCName
LIVE_LOCK = threading.Lock()
sqlite3.register_converter("DATETIME", lambda b: datetime.datetime.fromisoformat(b.decode()))

# SP_AUTO_UPDATE, by @SP_STATUS: the SQLite statements it runs (FindPCName adds its connection rows)
NOW = "datetime('now','localtime')"
SP_AUTO_UPDATE = {
    "GET_CONFIG": ["SELECT CposApi, CposApiKey, Store_Code, CurrentExeId, CurrentDbId FROM ConfigurationMaster"],
    "GetFirstPopupStartTime": [
        "INSERT OR IGNORE INTO AutoUpdatePopup (Version, FirstPopupStart, NextPopupTime) SELECT @Version, " + NOW
        + ", datetime(" + NOW + ", '+' || AU_PopupInterval || ' minutes') FROM ConfigurationMaster",
        "SELECT p.NextPopupTime AS AU_NextPopupTime, c.AU_LastRemainderBefore, datetime(p.FirstPopupStart, '+' || "
        "c.AU_FirstPopupHours || ' hours') AS \"FirstPopupLimit [DATETIME]\", " + NOW + " AS \"ServerDateTime [DATETIME]\" "
        "FROM AutoUpdatePopup p, ConfigurationMaster c WHERE p.Version = @Version"],
    "GetSecondPopupStartTime": [
        "UPDATE AutoUpdatePopup SET SecondPopupStart = " + NOW + " WHERE Version = @Version AND SecondPopupStart IS NULL",
        "SELECT datetime(p.SecondPopupStart, '+' || c.AU_SecondPopupHours || ' hours') AS \"SecondPopupLimit [DATETIME]\", "
        + NOW + " AS \"ServerDateTime [DATETIME]\" FROM AutoUpdatePopup p, ConfigurationMaster c WHERE p.Version = @Version"],
    "UpdateNextPopupTime": [
        "UPDATE AutoUpdatePopup SET NextPopupTime = datetime(max(NextPopupTime, " + NOW + "), '+' || "
        "(SELECT AU_PopupInterval FROM ConfigurationMaster) || ' minutes') WHERE Version = @Version",
        "SELECT NextPopupTime AS AU_NextPopupTime FROM AutoUpdatePopup WHERE Version = @Version"],
    "FindPCName": ["SELECT CurrentVersion, (SELECT Version FROM AutoUpdatePopup ORDER BY FirstPopupStart DESC, rowid DESC "
                   "LIMIT 1) AS LatestVersion FROM ConfigurationMaster"],
    "StopPOS": ["UPDATE ConfigurationMaster SET IsPOSStopped = 1"],
    "StartPOS": ["UPDATE ConfigurationMaster SET IsPOSStopped = 0"],
}


class SqlError(Exception):
    def __init__(self, message, number=50000, klass=16):
        Exception.__init__(self, message)
        self.number, self.klass = number, klass


def db_path(name):
    return os.path.join(OPTS.data, name.lower() + ".db")


def connect(path):
    conn = sqlite3.connect(path, isolation_level=None, check_same_thread=False,
                           detect_types=sqlite3.PARSE_DECLTYPES | sqlite3.PARSE_COLNAMES)
    conn.execute("PRAGMA busy_timeout = 5000")
    return conn


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done(token=0xFD, status=0, count=None):
    if count is not None:
        status |= 0x10
    return struct.pack("<BHHQ", token, status, 0, count or 0)


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(body)) + body


def error(message, number, klass, state=1):
    body = struct.pack("<iBB", number, state, klass) + us_varchar(message) + b_varchar(OPTS.machine_name) + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def column_type(values):
    sample = next((v for v in values if v is not None), "")
    if isinstance(sample, datetime.datetime):
        return bytes([0x6F, 8])
    if isinstance(sample, int):
        return bytes([0x26, 8])
    return bytes([0xE7, 0xFF, 0xFF]) + COLLATION


def plp(data):
    if data is None:
        return b"\xff" * 8
    return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"


def encode_value(kind, v):
    if kind == 0x6F:
        if v is None:
            return b"\0"
        delta = v - datetime.datetime(1900, 1, 1)
        return b"\x08" + struct.pack("<iI", delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
    if kind == 0x26:
        return b"\0" if v is None else b"\x08" + struct.pack("<q", v)
    return plp(None if v is None else str(v).encode("utf-16-le"))


def result_set(names, rows, end):
    types = [column_type([r[i] for r in rows]) for i in range(len(names))]
    out = struct.pack("<BH", 0x81, len(names))
    for name, t in zip(names, types):
        out += struct.pack("<IH", 0, 0x0001) + t + b_varchar(name)
    for row in rows:
        out += b"\xd1" + b"".join(encode_value(t[0], v) for t, v in zip(types, row))
    return out + done(end, 0x01, len(rows))


def read_param(buf, pos):
    """One RPC parameter: (name, value, next position)."""
    n = buf[pos]
    name = buf[pos + 1:pos + 1 + 2 * n].decode("utf-16-le")
    pos += 1 + 2 * n + 1  # name, status flags
    kind = buf[pos]
    pos += 1
    if kind in (0x26, 0x68, 0x6F):  # INTN, BITN, DATETIMN
        size = buf[pos + 1]
        raw = buf[pos + 2:pos + 2 + size]
        pos += 2 + size
        if not size:
            return name, None, pos
        if kind == 0x6F:
            days, ticks = struct.unpack("<iI", raw)
            return name, (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300)).isoformat(" "), pos
        return name, int.from_bytes(raw, "little", signed=kind == 0x26 and size > 1), pos
    if kind == 0xE7:  # NVARCHAR
        maxlen = struct.unpack_from("<H", buf, pos)[0]
        pos += 7  # max length, collation
        if maxlen == 0xFFFF:  # nvarchar(max): chunks
            total = struct.unpack_from("<Q", buf, pos)[0]
            pos += 8
            raw = None if total == 0xFFFFFFFFFFFFFFFF else b""
            while raw is not None:
                chunk = struct.unpack_from("<I", buf, pos)[0]
                pos += 4
                if not chunk:
                    break
                raw += buf[pos:pos + chunk]
                pos += chunk
        else:
            size = struct.unpack_from("<H", buf, pos)[0]
            raw = None if size == 0xFFFF else buf[pos + 2:pos + 2 + size]
            pos += 2 + (0 if raw is None else size)
        return name, None if raw is None else raw.decode("utf-16-le"), pos
    raise SqlError("The stand-in does not take parameters of TDS type 0x%02X." % kind)


def statements(text):
    part = ""
    for piece in text.split(";"):
        part += piece + ";"
        if sqlite3.complete_statement(part):
            if part.strip(" \t\r\n;"):
                yield part
            part = ""
    if part.strip(" \t\r\n;"):
        yield part


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.host, self.db, self.conns, self.packet_id = "", "master", {}, 0
        try:
            while True:
                kind, data = self.read_message()
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif kind in (0x01, 0x03):
                    self.query(kind, data)
                else:
                    self.send(error("The stand-in does not take TDS messages of type %d." % kind, 50000, 16) + done(status=0x02))
        except (ConnectionError, EOFError):
            pass
        finally:
            with LIVE_LOCK:
                LIVE.pop(self, None)
            for conn in self.conns.values():
                conn.close()

    def recv(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError()
            data += chunk
        return data

    def read_message(self):
        data = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.recv(8)[:4])
            data += self.recv(length - 8)
            if status & 0x18:  # a pooled connection reused: back to the login's database
                self.use(self.login_db)
            if status & 0x01:
                return kind, data

    def send(self, payload, size=4096):
        chunks = [payload[i:i + size - 8] for i in range(0, len(payload), size - 8)] or [b""]
        for i, chunk in enumerate(chunks):
            self.packet_id = (self.packet_id + 1) % 256
            last = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, last, len(chunk) + 8, 0, self.packet_id, 0) + chunk)

    def prelogin(self):
        options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        offset, table, data = 5 * len(options) + 1, b"", b""
        for token, value in options:
            table += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        self.send(table + b"\xff" + data)

    def login(self, data):
        def field(index):
            offset, length = struct.unpack_from("<HH", data, 36 + 4 * index)
            return data[offset:offset + 2 * length]
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(2))
        host, user = field(0).decode("utf-16-le"), field(1).decode("utf-16-le")
        database = field(8).decode("utf-16-le") or "master"
        if user != OPTS.user or password.decode("utf-16-le") != OPTS.password:
            self.send(error("Login failed for user '%s'." % user, 18456, 14) + done(status=0x02))
            return False
        if not os.path.exists(db_path(database)):
            self.send(error('Cannot open database "%s" requested by the login. The login failed.' % database, 4060, 11)
                      + error("Login failed for user '%s'." % user, 18456, 14) + done(status=0x02))
            return False
        self.host, self.login_db = host, database
        self.use(database)
        ack = b"\x01" + bytes([0x74, 0, 0, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0])
        self.send(envchange(1, b_varchar(database), b_varchar("master")) + envchange(7, b"\x05" + COLLATION, b"\x00")
                  + struct.pack("<BH", 0xAD, len(ack)) + ack + done())
        return True

    def use(self, database):
        if not os.path.exists(db_path(database)):
            raise SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % database, 911)
        self.db = database
        with LIVE_LOCK:
            LIVE[self] = (self.host, database)

    def sqlite(self, database=None):
        name = (database or self.db).lower()
        if name not in self.conns:
            self.conns[name] = connect(db_path(name))
        return self.conns[name]

    def query(self, kind, data):
        data = data[struct.unpack_from("<I", data)[0]:]  # ALL_HEADERS
        in_proc = kind == 0x03
        try:
            if kind == 0x01:
                out = self.batch(data.decode("utf-16-le"), {}, 0xFD) + done()
            else:
                n = struct.unpack_from("<H", data)[0]
                if n == 0xFFFF:
                    proc, pos = {10: "sp_executesql"}.get(struct.unpack_from("<H", data, 2)[0], "?"), 6
                else:
                    proc, pos = data[2:2 + 2 * n].decode("utf-16-le"), 4 + 2 * n
                params = []
                while pos < len(data) and data[pos] not in (0x80, 0xFF):
                    name, value, pos = read_param(data, pos)
                    params.append((name, value))
                named = {name.lstrip("@"): value for name, value in params if name}
                proc = proc.split(".")[-1].strip("[]").lower()
                if proc == "sp_executesql":
                    out = self.batch(params[0][1], named, 0xFF)
                elif proc == "sp_auto_update":
                    out = self.sp_auto_update(named)
                else:
                    raise SqlError("Could not find stored procedure '%s'." % proc, 2812)
                out += struct.pack("<Bi", 0x79, 0) + done(0xFE)
        except (SqlError, sqlite3.Error) as e:
            number, klass = (e.number, e.klass) if isinstance(e, SqlError) else (50000, 16)
            out = error(str(e), number, klass) + done(0xFE if in_proc else 0xFD, 0x02)
        self.send(out)

    def batch(self, text, params, end):
        out = b""
        m = re.match(r"\s*USE\s+(\[(?:[^\]]|\]\])+\]|[\w$#@]+)\s*;?", text, re.I)
        if m:
            name = m.group(1).strip("[]").replace("]]", "]") if m.group(1).startswith("[") else m.group(1)
            old = self.db
            self.use(name)
            out += envchange(1, b_varchar(name), b_varchar(old))
            text = text[m.end():]
        m = re.match(r"\s*BACKUP\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s+TO\s+DISK\s*=\s*(@\w+|N?'[^']*')\s*;?\s*$", text, re.I | re.S)
        if m:
            disk = m.group(2)
            path = params.get(disk[1:]) if disk.startswith("@") else disk.lstrip("N").strip("'")
            source = m.group(1).replace("]]", "]")
            if not os.path.exists(db_path(source)):
                raise SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % source, 911)
            target = sqlite3.connect(path.replace("\\", "/"))
            self.sqlite(source).backup(target)
            target.close()
            return out + done(end, 0x01)
        for statement in statements(text):
            out += self.execute(statement, params, end)
        return out

    def execute(self, statement, params, end):
        cursor = self.sqlite().execute(statement, params)
        if cursor.description:
            return result_set([d[0] for d in cursor.description], cursor.fetchall(), end)
        return done(end, 0x01, max(cursor.rowcount, 0))

    def sp_auto_update(self, params):
        status = params.get("SP_STATUS")
        if status not in SP_AUTO_UPDATE:
            raise SqlError("SP_AUTO_UPDATE has no status '%s'." % status)
        out = b""
        if status == "FindPCName":
            out += result_set(["PCName", "ServerName"], [(self.host, OPTS.machine_name)], 0xFF)
        for statement in SP_AUTO_UPDATE[status]:
            out += self.execute(statement, params, 0xFF)
        if status == "FindPCName":
            with LIVE_LOCK:
                hosts = sorted({h for h, d in LIVE.values() if d.lower() == str(params.get("Filename")).lower() and h.upper() != self.host.upper()})
            out += result_set(["HostName"], [(h,) for h in hosts], 0xFF)
        return out


def create_database(name):
    os.makedirs(OPTS.data, exist_ok=True)
    for db in ("master", name):
        if db and not os.path.exists(db_path(db)):
            conn = connect(db_path(db))
            if db != "master":
                with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "posdb.sql")) as f:
                    conn.executescript(f.read())
                conn.execute("UPDATE ConfigurationMaster SET CposApi = ?, Store_Code = ?", (OPTS.cpos_api, OPTS.store_code))
            conn.close()


class Browser(socketserver.BaseRequestHandler):
    """SQL Server Browser: answers a broadcast request (CLNT_BCAST_EX, 0x02) with this server's one instance"""
    def handle(self):
        data, sock = self.request
        if data[:1] == b"\x02":
            record = "ServerName;%s;InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;%d;;" % (OPTS.machine_name, OPTS.port)
            sock.sendto(b"\x05" + struct.pack("<H", len(record)) + record.encode("ascii"), self.client_address)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="SQL Server stand-in (TDS over SQLite)")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--data", default="sqlserver-data", help="folder of the SQLite databases")
    parser.add_argument("--user", default="sa")
    parser.add_argument("--password", default="pos")
    parser.add_argument("--database", default="POSDB", help="the POS database, created at the first start")
    parser.add_argument("--cpos-api", default="http://127.0.0.1:8080/", help="ConfigurationMaster.CposApi of a new POS database")
    parser.add_argument("--store-code", default="PMBJK00001", help="ConfigurationMaster.Store_Code of a new POS database")
    parser.add_argument("--machine-name", default=socket.gethostname(), help="the server's machine name (FindPCName, SQL Server Browser)")
    parser.add_argument("--browser-port", type=int, default=1434, help="UDP port of the SQL Server Browser")
    OPTS = parser.parse_args()
    create_database(OPTS.database)
    server = Server(("0.0.0.0", OPTS.port), Connection)
    browser = socketserver.UDPServer(("0.0.0.0", OPTS.browser_port), Browser)
    threading.Thread(target=browser.serve_forever, daemon=True).start()
    print("SQL Server stand-in listening on port %d, its browser on UDP port %d" % (OPTS.port, OPTS.browser_port), flush=True)
    server.serve_forever()
