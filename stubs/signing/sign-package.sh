#!/bin/sh
# Signing set-up for runs and tests, with Mono's makecert, cert2spc, certmgr and signcode: makes
# (once per key folder) a self-signed code-signing certificate whose subject is one the agent
# accepts, trusts it for the current user in Mono's certificate store, then copies a PE file to the
# package path and signs the copy.
#
#   stubs/signing/sign-package.sh <any PE file> <package to write> [key folder, default ~/.eg-signing]
set -e
if [ $# -lt 2 ]; then
  echo "usage: $0 <PE file> <package> [key folder]" >&2
  exit 1
fi
keys=${3:-$HOME/.eg-signing}
subject="CN=Amazon Services LLC, OU=Software Services, O=Amazon Services LLC, L=Example City, S=Example State, C=US"
mkdir -p "$keys"
if [ ! -f "$keys/signer.spc" ]; then
  makecert -r -n "$subject" -eku 1.3.6.1.5.5.7.3.3 -sv "$keys/signer.pvk" "$keys/signer.cer" >/dev/null
  cert2spc "$keys/signer.cer" "$keys/signer.spc" >/dev/null
fi
certmgr -add -c Trust "$keys/signer.cer" >/dev/null
cp "$1" "$2"
signcode -spc "$keys/signer.spc" -v "$keys/signer.pvk" -a sha256 "$2" >/dev/null
rm -f "$2.bak"
