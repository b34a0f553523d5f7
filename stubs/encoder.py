#!/usr/bin/env python3
"""Stand-in for the key card encoders (HotelTronix, Salto, Ving, Miwa), which are devices.

python3 stubs/encoder.py PORT serves 127.0.0.1:PORT, one request a connection, and prints each
card it cuts.
- A connection that starts with STX is a HotelTronix frame: STX, body, ETX, check byte (XOR of
  every byte after STX up to and including ETX). The body is terminal (2), command (2), I or G,
  then the fields R room, N name, D from, O to, each after a "|". The reply is STX, terminal, "03",
  a code, ETX and its check byte; codes: 0 card cut, 3 command not 03, 6 empty room,
  10 D/O not yyyyMMddHHmm or O not after D, 12 wrong check byte.
- Any other connection sends one line "SYSTEM|encoder|N or C|room|guest|from|to" (CR LF) and
  gets one line back: "0" when the card is cut, else the reason.
"""
import socketserver
import sys
from datetime import datetime

STX, ETX = 0x02, 0x03


def xor(data):
    check = 0
    for byte in data:
        check ^= byte
    return check


def cut(system, flag, room, guest, start, end):
    """The reason the card is refused, or None once it is cut and printed."""
    if not room:
        return "Invalid room number"
    try:
        if len(start) != 12 or len(end) != 12 or datetime.strptime(end, "%Y%m%d%H%M") <= datetime.strptime(start, "%Y%m%d%H%M"):
            return "Invalid time"
    except ValueError:
        return "Invalid time"
    print("%s card cut (%s): room %s, guest %s, from %s to %s" % (system, flag, room, guest, start, end), flush=True)
    return None


def hoteltronix(body, check):
    text = body[:-1].decode("ascii", "replace")
    terminal, command, rest = text[:2], text[2:4], text[4:].split("|")
    fields = {part[:1]: part[1:] for part in rest[1:] if part}
    if xor(body) != check:
        code = "12"
    elif command != "03":
        code = "3"
    else:
        reason = cut("HOTELTRONIX terminal " + terminal, rest[0], fields.get("R", ""), fields.get("N", ""), fields.get("D", ""), fields.get("O", ""))
        code = {None: "0", "Invalid room number": "6", "Invalid time": "10"}[reason]
    reply = (terminal + "03" + code).encode("ascii") + bytes([ETX])
    return bytes([STX]) + reply + bytes([xor(reply)])


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        first = self.rfile.read(1)
        if first == bytes([STX]):
            body = b""
            while not body.endswith(bytes([ETX])):
                byte = self.rfile.read(1)
                if not byte:
                    return
                body += byte
            self.wfile.write(hoteltronix(body, self.rfile.read(1)[0]))
            return
        fields = (first + self.rfile.readline()).decode("ascii", "replace").rstrip("\r\n").split("|")
        if len(fields) != 7:
            self.wfile.write(b"Invalid request\r\n")
            return
        system, encoder, flag, room, guest, start, end = fields
        reason = cut(system + " encoder " + encoder, flag, room, guest, start, end)
        self.wfile.write(((reason or "0") + "\r\n").encode("ascii"))


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
