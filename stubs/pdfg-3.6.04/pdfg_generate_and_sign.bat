#!/bin/sh
# Stand-in for the pdfg 3.6.04 batch pdfg_generate_and_sign.bat: runs pdfg.py.
exec python3 "$(dirname "$0")/pdfg.py"
