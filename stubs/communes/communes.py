#!/usr/bin/env python3
"""Stand-in for the communes web service (subscribed communes, SOAP), which can't be reached here.

Usage: python3 communes.py PORT. Listens on 127.0.0.1:PORT and answers POST /services/wscommunes.
The SOAP envelope's requete_commune_abonnee gives demandeur, identifiant_systeme, departement and
commune. The answer lists the subscribed communes of that departement, read from communes.csv
beside this file, that match the commune asked by code or name (all of them when commune is
empty), and says whether the commune asked is subscribed.
As a SOAP 1.1 service, it takes only a text/xml body: other Content-Types get a SOAP Fault, 415.
No departement: a SOAP Fault with status 500.
"""
import csv
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
ICI = os.path.dirname(os.path.abspath(__file__))
ET.register_namespace("soapenv", SOAP)

with open(os.path.join(ICI, "communes.csv"), encoding="utf-8", newline="") as f:
    ABONNEES = list(csv.DictReader((ligne for ligne in f if not ligne.startswith("#")), delimiter=";"))


def enveloppe(contenu):
    corps = ET.Element("{%s}Envelope" % SOAP)
    ET.SubElement(corps, "{%s}Body" % SOAP).append(contenu)
    return ET.tostring(corps, encoding="utf-8", xml_declaration=True)


def faute(message):
    element = ET.Element("{%s}Fault" % SOAP)
    ET.SubElement(element, "faultcode").text = "soapenv:Client"
    ET.SubElement(element, "faultstring").text = message
    return enveloppe(element)


def reponse(requete):
    espace = requete.tag[:requete.tag.index("}") + 1] if requete.tag.startswith("{") else ""
    valeurs = {champ: (requete.findtext(champ) or "").strip()
               for champ in ("demandeur", "identifiant_systeme", "departement", "commune")}
    if not valeurs["departement"]:
        return 500, faute("departement manquant")
    commune = valeurs["commune"].lower()
    trouvees = [c for c in ABONNEES if c["departement"] == valeurs["departement"]
                and (not commune or commune in (c["commune"], c["nom"].lower()))]
    element = ET.Element(espace + "reponse_commune_abonnee")
    for champ, valeur in valeurs.items():
        ET.SubElement(element, champ).text = valeur
    ET.SubElement(element, "commune_abonnee").text = "true" if commune and trouvees else "false"
    liste = ET.SubElement(element, "communes")
    for c in trouvees:
        ET.SubElement(liste, "commune", code=c["commune"]).text = c["nom"]
    return 200, enveloppe(element)


class Service(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/") != "/services/wscommunes":
            self.send_error(404)
            return
        try:
            corps = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            if self.headers.get_content_type() != "text/xml":
                raise ValueError("text/xml attendu")
            corps = ET.fromstring(corps)
            requete = next(e for e in corps.iter() if e.tag.endswith("requete_commune_abonnee"))
            statut, contenu = reponse(requete)
        except (ET.ParseError, StopIteration):
            statut, contenu = 500, faute("requete_commune_abonnee attendue")
        except ValueError as e:
            statut, contenu = 415, faute(str(e))
        self.send_response(statut)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(contenu)))
        self.end_headers()
        self.wfile.write(contenu)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service).serve_forever()
