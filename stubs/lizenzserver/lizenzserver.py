#!/usr/bin/env python3
# Platzhalter für den Lizenzserver des Herstellers (config.json: lizenz.server), nur für Läufe hier.
# Lehnt jede Anfrage ab (v1/pruefen, v1/test und alles andere) mit HTTP 403: erteilt nie eine
# Lizenz oder einen Testschlüssel und signiert nie etwas.
# Start: python3 stubs/lizenzserver/lizenzserver.py [port]   (lauscht auf 127.0.0.1, Port 8081)
import http.server, sys


class Ablehnen(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        # Den Rumpf ganz lesen (auch "chunked"), sonst bricht das Schließen die Antwort ab.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while n := int(self.rfile.readline().split(b";")[0], 16):
                self.rfile.read(n + 2)
            self.rfile.readline()
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
        text = b'{"fehler":"abgelehnt: Platzhalter-Lizenzserver"}'
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)

    do_GET = do_POST


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Ablehnen)
print(f"Lizenzserver-Platzhalter auf http://127.0.0.1:{port}/ (lehnt alles ab)", flush=True)
server.serve_forever()
