#!/bin/sh
# Stand-in for the IEEE registry's web server: serves Debian's ieee-data CSVs on 127.0.0.1 at the registry's paths. Usage: stubs/ieee-server.sh PORT
root=$(mktemp -d)
mkdir "$root/oui" "$root/oui28" "$root/oui36"
ln -s /usr/share/ieee-data/oui.csv "$root/oui/oui.csv"
ln -s /usr/share/ieee-data/mam.csv "$root/oui28/mam.csv"
ln -s /usr/share/ieee-data/oui36.csv "$root/oui36/oui36.csv"
exec python3 -m http.server --bind 127.0.0.1 --directory "$root" "$1"
