#!/usr/bin/env bash
# Makes the web stand-in's HTTPS certificate for the name localhost (once per user, so every checkout
# shares it), copies it into cert/, and lets Mono trust it for this user. The stand-in's build copies
# cert/localhost.pfx beside it.
set -euo pipefail
cd "$(dirname "$0")"
store="${XDG_DATA_HOME:-$HOME/.local/share}/webservices-standin"
mkdir -p "$store" cert
if [ ! -f "$store/localhost.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$store/localhost.key" -out "$store/localhost.pem"
    openssl pkcs12 -export -passout pass: -inkey "$store/localhost.key" -in "$store/localhost.pem" -out "$store/localhost.pfx"
fi
cp "$store"/localhost.* cert/
cert-sync --user cert/localhost.pem
