#!/bin/sh
# Stand-in for the Mfg 0.0.4 batch mfg_generate_and_sign.bat: runs mfg.py.
exec python3 "$(dirname "$0")/mfg.py"
