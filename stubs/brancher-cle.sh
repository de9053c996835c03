#!/usr/bin/env bash
# Stand-in for plugging a SécurSanté access device into the workstation: the device is a
# smart-card token reached through PKCS#11 and is not rebuilt. SoftHSM2, a software PKCS#11
# token with a real PIN check, takes its place: each run initializes one more token in DOSSIER
# holding an RSA key and a self-signed certificate whose subjectAltName carries the UPN.
# The host finds the tokens with SOFTHSM2_CONF=DOSSIER/softhsm2.conf.
# Usage: stubs/brancher-cle.sh DOSSIER UPN SUJET PIN   (SUJET in openssl's -subj form)
set -euo pipefail
[ $# -eq 4 ] || { echo "usage: $0 DOSSIER UPN SUJET PIN" >&2; exit 2; }
dossier=$(realpath -m "$1")
upn=$2
sujet=$3
pin=$4
mkdir -p "$dossier/jetons"
[ -f "$dossier/softhsm2.conf" ] || printf 'directories.tokendir = %s/jetons\nobjectstore.backend = file\n' "$dossier" > "$dossier/softhsm2.conf"
export SOFTHSM2_CONF="$dossier/softhsm2.conf"
travail=$(mktemp -d)
trap 'rm -rf "$travail"' EXIT
id=$(openssl rand -hex 8)
etiquette="cle-$id"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "$sujet" \
    -addext "subjectAltName=otherName:1.3.6.1.4.1.311.20.2.3;UTF8:$upn" \
    -keyout "$travail/cle.pem" -outform DER -out "$travail/certificat.der" 2>/dev/null
softhsm2-util --init-token --free --label "$etiquette" --so-pin "$pin" --pin "$pin" >/dev/null
softhsm2-util --import "$travail/cle.pem" --token "$etiquette" --label "$etiquette" --id "$id" --pin "$pin" >/dev/null
pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label "$etiquette" --login --pin "$pin" \
    --write-object "$travail/certificat.der" --type cert --id "$id" --label "$etiquette" >/dev/null
echo "$upn branchée ($etiquette)"
