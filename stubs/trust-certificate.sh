#!/usr/bin/env bash
# Part of the licensing server's stand-in: makes, once, the certificate that Mono's HttpListener
# serves for HTTPS on port 8443, and has Mono's client trust it.
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
mkdir -p "$dir"

# Mono hands TLS each part of the private key at its full length in the .pvk file, so a part
# whose top byte is zero reaches it badly encoded and TLS refuses the key: such a key is made
# anew. The parts (P, Q, DP, DQ, InverseQ, D) end at these offsets of a 1024-bit key's file.
usable()
{
    [ -f "$dir/8443.cer" ] && [ -f "$dir/8443.pvk" ] || return 1
    for end in 235 299 363 427 491 619; do
        [ "$(od -An -tu1 -j "$end" -N1 "$dir/8443.pvk" | tr -d ' ')" != 0 ] || return 1
    done
}

until usable; do
    rm -f "$dir/8443.cer" "$dir/8443.pvk"
    # A serial number of its own: the random one makecert picks is at times badly encoded too.
    makecert -# 1 -r -eku 1.3.6.1.5.5.7.3.1 -n "CN=localhost" -sv "$dir/8443.pvk" "$dir/8443.cer"
done

# cert-sync --user makes its store hold just the certificates it is given, but when a new one
# shares its file name with an old one (same subject), it drops the new one too: so it starts
# from an empty store.
rm -rf "$HOME/.config/.mono/new-certs"
pem="$(mktemp)"
openssl x509 -inform der -in "$dir/8443.cer" -out "$pem"
cert-sync --user "$pem"
rm -f "$pem"
