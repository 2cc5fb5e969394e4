#!/usr/bin/env bash
# Builds the native stand-ins of stubs/, puts them beside each program and the tests, and makes
# the HTTPS certificate of the cloud stand-in (localhost, port 8443) trusted by Mono.
set -eu
cd "$(dirname "$0")/.."
helper=stubs/CredProAgentHelper/libCredProAgentHelper.so
gcc -shared -fPIC -O2 -o "$helper" stubs/CredProAgentHelper/CredProAgentHelper.c -lcrypto
gcc -shared -fPIC -O2 -o stubs/LocalAccounts/libnetapi32.so stubs/LocalAccounts/LocalAccounts.c
cp stubs/LocalAccounts/libnetapi32.so stubs/LocalAccounts/libadvapi32.so
for d in 001_BeldeZa 003_BeldeZa 004_BeldeZa tests; do
  mkdir -p "$d/bin/Debug" && cp "$helper" stubs/LocalAccounts/*.so "$d/bin/Debug/"
done

store="$HOME/.config/.mono/httplistener"
if [ ! -f "$store/8443.cer" ]; then
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/key.pem" -out "$tmp/cert.pem" -days 3650 \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
  mkdir -p "$store"
  openssl x509 -in "$tmp/cert.pem" -outform DER -out "$store/8443.cer"
  openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$store/8443.pvk" 2>/dev/null
  cert-sync --quiet --user "$tmp/cert.pem"
  rm -rf "$tmp"
fi
