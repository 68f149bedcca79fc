#!/usr/bin/env python3
# Stellvertreter für den Download des Lieferanten DraneRo (POST https://dranero.de/_download/stamm.php), den
# RalvaVik.exe (Worker ImportArtikelBestand) abruft. Er liefert die ihm übergebene Bestandsliste (die Datei --datei,
# ';'-getrennte CSV mit Kopfzeile, UTF-8; bei jeder Anfrage neu gelesen) an eine Anfrage, deren Formularfelder
# ID, Token und Password den übergebenen Zugangsdaten entsprechen und die File=alle verlangt; sonst eine leere Antwort.
# Aufruf: python3 stamm.py --port 56700 --datei liste.csv --id ID --token TOKEN --passwort PWD
# (meldet "bereit" auf stdout, sobald er lauscht; nur auf 127.0.0.1, ohne TLS).
import argparse
import http.server
import urllib.parse

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--datei", required=True)
parser.add_argument("--id", required=True)
parser.add_argument("--token", required=True)
parser.add_argument("--passwort", required=True)
args = parser.parse_args()


class Stamm(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if urllib.parse.urlparse(self.path).path != "/_download/stamm.php":
            self.send_error(404)
            return
        laenge = int(self.headers.get("Content-Length") or 0)
        formular = urllib.parse.parse_qs(self.rfile.read(laenge).decode("utf-8"), keep_blank_values=True)
        feld = lambda name: formular.get(name, [""])[0]
        daten = b""
        if (feld("ID"), feld("Token"), feld("Password"), feld("File")) == (args.id, args.token, args.passwort, "alle"):
            with open(args.datei, "rb") as f:
                daten = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/csv; charset=utf-8")
        self.send_header("Content-Length", str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)

    def log_message(self, *args):
        pass


server = http.server.HTTPServer(("127.0.0.1", args.port), Stamm)
print("bereit", flush=True)
server.serve_forever()
