#!/usr/bin/env bash
# Makes an update package for the API stand-in to offer: copies a Windows executable (PE) to
# <downloads>/<name> signed with Authenticode (osslsigncode) by a signer whose subject is one of the
# agent's configured certificate issuers (the production EV form), under a test root made here and
# trusted for Mono (cert-sync --user). With "foreign", the signer is another company's.
#   sign_package.sh <downloads folder> <input .exe> <package name> [foreign]
set -euo pipefail
downloads=$1; input=$2; name=$3; signer=${4:-vendor}
keys=$(mktemp -d)
cat > "$keys/ext.cnf" <<'CNF'
[req]
distinguished_name=dn
[dn]
[ca]
basicConstraints=critical,CA:TRUE
keyUsage=critical,keyCertSign,cRLSign
[signer]
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature
extendedKeyUsage=codeSigning
CNF
if [ "$signer" = foreign ]; then
    subject='/C=US/O=Other Company/CN=Other Company'
else
    subject='/businessCategory=Private Organization/serialNumber=0000000/jurisdictionC=US/jurisdictionST=Sample State/C=US/ST=Sample State/L=Springfield/O=Example Vendor, Inc./CN=Example Vendor, Inc.'
fi
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Update Stand-in Root $(date +%s%N)" -config "$keys/ext.cnf" -extensions ca \
    -keyout "$keys/root.key" -out "$keys/root.crt" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -config "$keys/ext.cnf" -subj "$subject" -keyout "$keys/signer.key" -out "$keys/signer.csr" 2>/dev/null
openssl x509 -req -in "$keys/signer.csr" -CA "$keys/root.crt" -CAkey "$keys/root.key" -CAcreateserial -days 30 \
    -extfile "$keys/ext.cnf" -extensions signer -out "$keys/signer.crt" 2>/dev/null
cert-sync --quiet --user "$keys/root.crt" >/dev/null
mkdir -p "$downloads"
osslsigncode sign -certs "$keys/signer.crt" -key "$keys/signer.key" -in "$input" -out "$downloads/$name" >/dev/null
rm -rf "$keys"
