#!/usr/bin/env bash
# Makes the web stand-in's HTTPS certificate for the name localhost (once, into cert/), and lets
# Mono trust it for this user. The stand-in's build copies cert/localhost.pfx beside it.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p cert
if [ ! -f cert/localhost.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout cert/localhost.key -out cert/localhost.pem
    openssl pkcs12 -export -passout pass: -inkey cert/localhost.key -in cert/localhost.pem -out cert/localhost.pfx
fi
cert-sync --user cert/localhost.pem
