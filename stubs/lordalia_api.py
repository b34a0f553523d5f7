#!/usr/bin/env python3
"""Stand-in for the Lordalia API server, for trying CutKeycard on this machine.

python3 stubs/lordalia_api.py PORT serves 127.0.0.1:PORT.
POST /apiInterfaces/SetReservationKeyCardCreatedTrue?pVenueID=V&pReservationID=R marks that
reservation's key card as created, prints it and answers 200; anything else gets 404.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

created = set()


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path != "/apiInterfaces/SetReservationKeyCardCreatedTrue" or "pVenueID" not in query or "pReservationID" not in query:
            self.send_error(404)
            return
        reservation = (query["pVenueID"][0], query["pReservationID"][0])
        created.add(reservation)
        print("KeyCardCreated set for venue %s, reservation %s" % reservation, flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_GET(self):
        self.send_error(404)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
