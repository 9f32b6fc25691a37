#!/usr/bin/env python3
"""Stand-in for the ComedecLink 4.0.0 client, which sends orders to the national platform.

Neither can be had here: this script only records what the client would have sent.
Usage: comedeclink.py ORDER_FILE (the Ordre*.bat batches beside it call it with their order).
The record (the order's Id, its method and every parameter's name and value) is written to the
order's fichierSortie parameter when it has one, else to out/<order file name> beside this script.
A missing order file, or one without Id: a message on stderr and exit 1.
"""
import os
import sys
import xml.etree.ElementTree as ET

NS = "{http://xml.ants.interieur.gouv.fr/schema}"


def main(chemin):
    if not os.path.isfile(chemin):
        sys.exit("comedeclink: order file not found: " + chemin)
    ordre = ET.parse(chemin).getroot()
    ident = (ordre.findtext(NS + "Id") or "").strip()
    if not ident:
        sys.exit("comedeclink: order without Id: " + chemin)
    trace = ET.Element("Record", order=os.path.basename(chemin), id=ident)
    sortie = ""
    for methode in ordre.iter(NS + "Method"):
        element = ET.SubElement(trace, "Method", name=methode.get("name", ""))
        for parametre in methode.iter(NS + "Parameter"):
            enfants = list(parametre)
            nom, valeur = (enfants[0].text or "").strip(), "".join(enfants[-1].itertext()).strip()
            ET.SubElement(element, "Parameter", name=nom).text = valeur
            if nom == "fichierSortie" and valeur:
                sortie = valeur
    if not sortie:
        dossier = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")
        os.makedirs(dossier, exist_ok=True)
        sortie = os.path.join(dossier, os.path.basename(chemin))
    ET.ElementTree(trace).write(sortie, encoding="utf-8", xml_declaration=True)


if __name__ == "__main__":
    main(sys.argv[1] if len(sys.argv) > 1 else "")
