#!/usr/bin/env python3
"""Stand-in for Mfg 0.0.4, the manifest generator and signer, which can't be had here.

It reads config/config_mfg_generate_and_sign.xml beside it: in `documents`, the first element
holds the template's path and the last the request's path. If either file is missing: a message on
stderr, exit 1, nothing written. Otherwise it writes the manifest mfg.output/<stem>_manifeste.txt
(the template's text, then the request's file name and SHA-256) and the signed manifest
wso.out/<stem>_manifeste.sig (the SHA-256 of the manifest), <stem> being the request's.
"""
import hashlib
import os
import sys
import xml.etree.ElementTree as ET

ICI = os.path.dirname(os.path.abspath(__file__))


def lire(chemin):
    if not os.path.isfile(chemin):
        sys.exit("mfg: file not found: " + chemin)
    with open(chemin, "rb") as f:
        return f.read()


def main():
    config = ET.parse(os.path.join(ICI, "config", "config_mfg_generate_and_sign.xml")).getroot()
    documents = list(next(e for e in config.iter() if e.tag.rsplit("}", 1)[-1] == "documents"))
    chemin_template, chemin_demande = ((e.text or "").strip() for e in (documents[0], documents[-1]))
    template, demande = lire(chemin_template), lire(chemin_demande)
    nom = os.path.basename(chemin_demande)
    manifeste = template.rstrip(b"\n") + b"\n%s %s\n" % (nom.encode(), hashlib.sha256(demande).hexdigest().encode())
    racine = os.path.splitext(nom)[0] + "_manifeste"
    for dossier, fichier, contenu in (("mfg.output", racine + ".txt", manifeste),
                                      ("wso.out", racine + ".sig", hashlib.sha256(manifeste).hexdigest().encode())):
        os.makedirs(os.path.join(ICI, dossier), exist_ok=True)
        with open(os.path.join(ICI, dossier, fichier), "wb") as f:
            f.write(contenu)


if __name__ == "__main__":
    main()
