#!/usr/bin/env bash
# Part of the licensing server's stand-in: makes, once, the certificate that Mono's HttpListener
# serves for HTTPS on port 8443, and has Mono's client trust it.
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
mkdir -p "$dir"
if [ ! -f "$dir/8443.cer" ] || [ ! -f "$dir/8443.pvk" ]; then
    makecert -r -eku 1.3.6.1.5.5.7.3.1 -n "CN=localhost" -sv "$dir/8443.pvk" "$dir/8443.cer"
fi
pem="$(mktemp)"
openssl x509 -inform der -in "$dir/8443.cer" -out "$pem"
cert-sync --user "$pem"
rm -f "$pem"
