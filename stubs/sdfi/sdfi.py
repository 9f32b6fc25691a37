#!/usr/bin/env python3
"""Stand-in for the SDFI file-exchange service, which can't be reached here.

Usage: python3 sdfi.py PORT LOGIN PASSWORD. Listens on 127.0.0.1:PORT and keeps what it is given
in memory. Point UrlSDFI at a base ending in "/" (http://127.0.0.1:PORT/sdfi/): the paths below
are taken at the end of the request path, whatever base comes before them.
- Basic credentials other than LOGIN:PASSWORD: 401 with an XML error.
- POST fichiers (multipart, part "filename" carrying the file name): stores the file, answers its
  identifier, name and size.
- GET fichiers?sens=depot / fichiers?sens=retrait: the deposits / the withdrawals.
- GET fichiers?liste&version=2: the files held.
- GET fichier/<identifier>: the file's bytes, recording a withdrawal; unknown identifier: 404.
"""
import base64
import sys
import threading
import xml.etree.ElementTree as ET
from datetime import datetime
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FICHIERS = {}
DEPOTS, RETRAITS = [], []
VERROU = threading.Lock()


def xml(racine, *enfants, **attributs):
    element = ET.Element(racine, **attributs)
    for nom, valeur in enfants:
        if isinstance(valeur, ET.Element):
            element.append(valeur)
        else:
            ET.SubElement(element, nom).text = str(valeur)
    return element


def fiche(entree):
    return xml("fichier", *((cle, entree[cle]) for cle in ("identifiant", "nom", "taille", "date")))


class Service(BaseHTTPRequestHandler):
    def repondre(self, statut, corps, type_contenu="application/xml"):
        if isinstance(corps, ET.Element):
            corps = ET.tostring(corps, encoding="utf-8", xml_declaration=True)
        self.send_response(statut)
        if statut == 401:
            self.send_header("WWW-Authenticate", 'Basic realm="sdfi"')
        self.send_header("Content-Type", type_contenu)
        self.send_header("Content-Length", str(len(corps)))
        self.end_headers()
        self.wfile.write(corps)

    def erreur(self, statut, message):
        self.repondre(statut, xml("erreur", ("code", statut), ("message", message)))

    def autorise(self):
        entete = self.headers.get("Authorization", "")
        try:
            ok = entete.startswith("Basic ") and base64.b64decode(entete[6:]).decode("utf-8") == IDENTITE
        except ValueError:
            ok = False
        if not ok:
            self.erreur(401, "authentification refusée")
        return ok

    def do_POST(self):
        if not self.autorise():
            return
        if not urlsplit(self.path).path.endswith("/fichiers"):
            return self.erreur(404, "inconnu")
        corps = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        entete = ("Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")).encode("latin-1")
        message = BytesParser(policy=HTTP).parsebytes(entete + corps)
        parties = [p for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "filename"]
        if not parties or not parties[0].get_filename():
            return self.erreur(400, "partie filename attendue")
        contenu = parties[0].get_payload(decode=True) or b""
        with VERROU:
            entree = {"identifiant": str(len(DEPOTS) + 1), "nom": parties[0].get_filename(),
                      "taille": len(contenu), "date": datetime.now().isoformat(timespec="seconds")}
            FICHIERS[entree["identifiant"]] = (entree, contenu)
            DEPOTS.append(entree)
        self.repondre(200, xml("depot", *((cle, entree[cle]) for cle in ("identifiant", "nom", "taille"))))

    def do_GET(self):
        if not self.autorise():
            return
        adresse = urlsplit(self.path)
        chemin, requete = adresse.path, adresse.query.split("&")
        if "/fichier/" in chemin:
            identifiant = chemin.rsplit("/fichier/", 1)[1]
            if identifiant not in FICHIERS:
                return self.erreur(404, "fichier inconnu")
            entree, contenu = FICHIERS[identifiant]
            with VERROU:
                RETRAITS.append(dict(entree, date=datetime.now().isoformat(timespec="seconds")))
            return self.repondre(200, contenu, "application/octet-stream")
        if not chemin.endswith("/fichiers"):
            return self.erreur(404, "inconnu")
        for sens, liste in (("depot", DEPOTS), ("retrait", RETRAITS)):
            if "sens=" + sens in requete:
                return self.repondre(200, xml("fichiers", *(("fichier", fiche(e)) for e in liste), sens=sens))
        if "liste" in requete:
            return self.repondre(200, xml("fichiers", *(("fichier", fiche(e)) for e, _ in FICHIERS.values())))
        self.erreur(400, "requête inconnue")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    IDENTITE = sys.argv[2] + ":" + sys.argv[3]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service).serve_forever()
