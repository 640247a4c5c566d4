#!/bin/sh
# Sets up the stand-ins on this machine (as root): patch.example is mapped to 127.0.0.1, a stand-in
# CA is made and trusted (Mono follows update-ca-certificates), and it issues the patch server's
# certificate and a code-signing certificate, with which the stand-in game is signed.
# The certificates it issues and the game go into stubs/out; run it again at will.
set -e
cd "$(dirname "$0")"
mkdir -p out/www && cd out
grep -q ' patch.example$' /etc/hosts || echo '127.0.0.1 patch.example' >> /etc/hosts
# One CA for the machine, kept beside the trusted certificates. Each new CA gets a name of its own:
# Mono's store, which cert-sync fills, skips a CA whose name it already holds.
ca=/usr/local/share/ca-certificates/assetonline-stand-in-ca.crt
cakey=/etc/ssl/private/assetonline-stand-in-ca.key
if [ ! -f $ca ] || [ ! -f $cakey ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $cakey -out $ca -subj "/CN=AssetOnline Stand-in CA $(date +%s)" 2> /dev/null
  update-ca-certificates > /dev/null
fi
issue() { # name subject extensions
  openssl req -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2" 2> /dev/null
  printf "$3" > "$1.ext"
  openssl x509 -req -in "$1.csr" -CA $ca -CAkey $cakey -CAserial ca.srl -CAcreateserial -days 825 -extfile "$1.ext" -out "$1.crt"
}
issue server /CN=patch.example 'subjectAltName=DNS:patch.example\nextendedKeyUsage=serverAuth\n'
issue codesign '/CN=AssetOnline Stand-in Publisher' 'extendedKeyUsage=codeSigning\n'
mcs -nologo -out:AssetOnline.unsigned.exe ../Game.cs
cat codesign.crt $ca > codesign-chain.pem
rm -f AssetOnline.exe
osslsigncode sign -certs codesign-chain.pem -key codesign.key -n AssetOnline -in AssetOnline.unsigned.exe -out AssetOnline.exe > /dev/null
