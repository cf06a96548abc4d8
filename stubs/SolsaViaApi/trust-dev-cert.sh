#!/bin/sh
# Replacement of the SolsaVia API server for local runs: makes a certificate for localhost that this machine trusts.
# Usage (as root): stubs/SolsaViaApi/trust-dev-cert.sh   -- writes ~/.solsavia/localhost.crt and .key (the paths in appsettings.json)
# and adds the certificate to the system store; running it again keeps an existing, still valid certificate.
set -e
dir="$HOME/.solsavia"
crt="$dir/localhost.crt"
key="$dir/localhost.key"
ca=/usr/local/share/ca-certificates/solsavia-localhost.crt
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p "$dir"
if [ ! -f "$crt" ] || [ ! -f "$key" ] || ! openssl x509 -checkend 86400 -noout -in "$crt" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$key" -out "$crt" 2>/dev/null
    chmod 600 "$key"
fi
if ! cmp -s "$crt" "$ca"; then
    cp "$crt" "$ca"
    update-ca-certificates >/dev/null 2>&1
fi
echo "Trusted certificate for localhost: $crt"
