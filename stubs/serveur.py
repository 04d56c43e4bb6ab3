#!/usr/bin/env python3
"""Stand-in for https://updates.example, the placeholder host of the program's servers
(Parametres.UrlMiseAJour, Parametres.UrlServeur, LicenceEnLigne): update manifest and archive,
PDF forms and communes, online licence. Started by start.sh; Python 3 standard library only.

Usage: serveur.py VERSION CERTIFICATE KEY   (listens on 127.0.0.1:443)
"""
import hashlib
import http.server
import io
import json
import os
import ssl
import sys
import zipfile

ICI = os.path.dirname(os.path.abspath(__file__))
FORMULAIRES = os.path.join(ICI, "..", "src", "Formulaires")
HOTE = "https://updates.example"

version, certificat, cle = sys.argv[1], sys.argv[2], sys.argv[3]

# The update archive: a zip holding a file named like the program's exe (MiseAJour.Appliquer checks it).
tampon = io.BytesIO()
with zipfile.ZipFile(tampon, "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr("DeclarationDGI.exe", f"DeclarationDGI {version} (stand-in archive)\n")
ARCHIVE = tampon.getvalue()
NOM_ARCHIVE = f"DeclarationDGI-{version}.zip"
MANIFESTE = json.dumps({
    "Version": version,
    "Url": f"{HOTE}/fiscal/{NOM_ARCHIVE}",
    "Sha256": hashlib.sha256(ARCHIVE).hexdigest(),
    "Notes": f"Version {version} (serveur de remplacement).",
}).encode()


class Gestion(http.server.BaseHTTPRequestHandler):
    def repondre(self, code, corps=b"", type_="application/json"):
        self.send_response(code)
        if code != 204:
            self.send_header("Content-Type", type_)
            self.send_header("Content-Length", str(len(corps)))
        self.end_headers()
        if code != 204:
            self.wfile.write(corps)

    def do_GET(self):
        if self.path == "/fiscal/version.json":
            return self.repondre(200, MANIFESTE)
        if self.path == f"/fiscal/{NOM_ARCHIVE}":
            return self.repondre(200, ARCHIVE, "application/zip")
        if self.path.startswith("/declaration/files/"):
            nom = os.path.basename(self.path)
            # Forms come from the program's own Formulaires/, the communes sample from stubs/.
            fichier = os.path.join(ICI if nom == "communes.json" else FORMULAIRES, nom)
            if nom and os.path.isfile(fichier):
                with open(fichier, "rb") as f:
                    type_ = "application/json" if nom.endswith(".json") else "application/pdf"
                    return self.repondre(200, f.read(), type_)
        self.repondre(404, b'{"Erreur": "introuvable"}')

    def do_POST(self):
        # The request body (the program's posts carry a Content-Length) is read and not used.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/licence/activation":
            # No licence is ever prepared for a machine here.
            return self.repondre(200, b'{"Cle": ""}')
        if self.path == "/licence/ping":
            return self.repondre(204)
        self.repondre(404, b'{"Erreur": "introuvable"}')


serveur = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Gestion)
contexte = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
contexte.load_cert_chain(certificat, cle)
serveur.socket = contexte.wrap_socket(serveur.socket, server_side=True)
print(f"updates.example stand-in, version {version}, on https://127.0.0.1:443", flush=True)
serveur.serve_forever()
