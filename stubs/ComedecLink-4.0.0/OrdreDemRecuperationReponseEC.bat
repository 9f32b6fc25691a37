#!/bin/sh
# Stand-in for the ComedecLink client batch OrdreDemRecuperationReponseEC.bat: hands its order to comedeclink.py.
exec python3 "$(dirname "$0")/comedeclink.py" "$(dirname "$0")/in/DemRecuperationReponseEC.xml"
