#!/usr/bin/env bash
# Lets the update stand-in answer for the fixed update location on this machine (run as root,
# with the HOME that PrisaVan or the tests run with): a self-signed certificate for
# downloads.softwarehouse.example in stubs/https/, trusted for Mono with cert-sync --user
# (under HOME), and a hosts entry pointing that name at this machine.
set -euo pipefail
https=$(cd "$(dirname "$0")" && pwd)/https
host=downloads.softwarehouse.example
mkdir -p "$https"
[ -f "$https/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" \
    -addext "subjectAltName=DNS:$host" -keyout "$https/key.pem" -out "$https/cert.pem" 2>/dev/null
cert-sync --quiet --user "$https/cert.pem" >/dev/null
grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
