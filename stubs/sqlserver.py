#!/usr/bin/env python3
"""Stand-in for SQL Server (it is not SQL Server): sqlserver.py PORT DATA_DIR
Speaks just enough TDS 7.4 on 127.0.0.1:PORT for System.Data.SqlClient. Its one statement is
BackupHelper's BACKUP DATABASE: database X is the file DATA_DIR/X.mdf, its backup a copy of it.
"""
import os
import re
import shutil
import socketserver
import struct
import sys

BACKUP = re.compile(r"SET @pathName = '((?:[^']|'')*)'; BACKUP DATABASE \[((?:[^\]]|\]\])*)\] TO\s+DISK = @pathName")


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, 0)


def error(number, message):
    return token(0xAA, struct.pack('<iBBH', number, 1, 16, len(message)) + message.encode('utf-16-le')
                 + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1)) + done(2)


PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([15, 0, 7, 208, 0, 0, 2])
LOGINACK = token(0xAD, struct.pack('>BI', 1, 0x74000004) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 208])) + done()


def batch(sql):
    match = BACKUP.search(sql)
    if not match:
        return error(102, 'Only BACKUP DATABASE is served here.')
    path, database = match.group(1).replace("''", "'"), match.group(2).replace(']]', ']')
    source = os.path.join(sys.argv[2], database + '.mdf')
    if not os.path.isfile(source):
        return error(911, f"Database '{database}' does not exist. Make sure that the name is entered correctly.")
    try:
        shutil.copyfile(source, path)
    except OSError as e:
        return error(3201, f"Cannot open backup device '{path}'. Operating system error {e.errno}({e.strerror}).")
    return done()


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            payload, status = b'', 0
            while not status & 1:
                header = self.rfile.read(8)
                if len(header) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', header[:4])
                payload += self.rfile.read(length - 8)
            if kind == 0x12:
                reply = PRELOGIN
            elif kind == 0x10:
                reply = LOGINACK
            elif kind == 0x01:
                reply = batch(payload[struct.unpack('<I', payload[:4])[0]:].decode('utf-16-le'))
            else:
                reply = done(0x20)
            self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Connection).serve_forever()
