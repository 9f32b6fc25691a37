#!/usr/bin/env python3
"""Stand-in for pdfg 3.6.04, the PDF renderer and signer, which can't be had here.

It reads config/config_pdfg_generate_and_sign.xml beside it. Each `document` of `documents`
names a file by its `url` (file://localhost/<path>) and its SHA-256 in `crc`. A missing file or a
wrong crc: a message on stderr, exit 1, nothing written. Otherwise, for each document <stem>.<ext>,
wso.out/<stem>.pdf (a blank one-page PDF, placeholder for the rendered document) and
wso.out/<stem>.sig (the SHA-256 of that PDF) are written.
"""
import hashlib
import os
import sys
import xml.etree.ElementTree as ET

ICI = os.path.dirname(os.path.abspath(__file__))
PREFIXE = "file://localhost/"


def pdf_vierge():
    objets = [b"<< /Type /Catalog /Pages 2 0 R >>",
              b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
              b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>"]
    pdf, positions = b"%PDF-1.4\n", []
    for numero, objet in enumerate(objets, 1):
        positions.append(len(pdf))
        pdf += b"%d 0 obj\n%s\nendobj\n" % (numero, objet)
    xref = len(pdf)
    pdf += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objets) + 1)
    pdf += b"".join(b"%010d 00000 n \n" % p for p in positions)
    return pdf + b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objets) + 1, xref)


def main():
    config = ET.parse(os.path.join(ICI, "config", "config_pdfg_generate_and_sign.xml")).getroot()
    fichiers = []
    for element in config.iter():
        if element.tag.rsplit("}", 1)[-1] != "document":
            continue
        url = element.get("url", "")
        chemin = url[len(PREFIXE):] if url.startswith(PREFIXE) else url
        if not os.path.isfile(chemin):
            sys.exit("pdfg: document not found: " + url)
        with open(chemin, "rb") as f:
            if hashlib.sha256(f.read()).hexdigest() != element.get("crc"):
                sys.exit("pdfg: crc mismatch: " + url)
        fichiers.append(chemin)
    pdf = pdf_vierge()
    signature = hashlib.sha256(pdf).hexdigest()
    os.makedirs(os.path.join(ICI, "wso.out"), exist_ok=True)
    for chemin in fichiers:
        base = os.path.join(ICI, "wso.out", os.path.splitext(os.path.basename(chemin))[0])
        with open(base + ".pdf", "wb") as f:
            f.write(pdf)
        with open(base + ".sig", "w") as f:
            f.write(signature)


if __name__ == "__main__":
    main()
