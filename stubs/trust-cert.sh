#!/bin/sh
# Makes this machine trust the self-signed localhost certificate of stubs/PortalServer (the
# stand-in web service's HTTPS side, https://localhost:5443), for OpenSSL/curl/.NET and, through
# package ca-certificates-mono (and cert-sync), for Mono. Makes the certificate first if missing.
# Run as root (or with sudo available). Run again after deleting stubs/PortalServer/cert/.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
crt="$here/PortalServer/cert/portal-localhost.crt"
target=/usr/local/share/ca-certificates/portal-server-localhost.crt

if [ ! -f "$crt" ]; then
    dotnet run --project "$here/PortalServer" -- --make-cert
fi

sudo=""
[ "$(id -u)" -eq 0 ] || sudo=sudo

$sudo mkdir -p /usr/local/share/ca-certificates
$sudo cp "$crt" "$target"
$sudo chmod 644 "$target"
$sudo update-ca-certificates
if command -v cert-sync >/dev/null 2>&1; then
    $sudo cert-sync /etc/ssl/certs/ca-certificates.crt
fi
echo "Trusted: $crt"
