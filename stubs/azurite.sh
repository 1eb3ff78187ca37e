#!/usr/bin/env bash
# Stand-in for the Azure Blob service: starts Azurite, the Azure Storage emulator from npm, on
# 127.0.0.1:443 over HTTPS as ACCOUNT.blob.core.windows.net (ACCOUNT: $1, default devstoreaccount1,
# Azurite's own account). It maps that host to 127.0.0.1 in /etc/hosts and writes
# stubs/run/ca-bundle.pem, the system's CA file plus the stand-in's certificate, for SSL_CERT_FILE.
# The process id is in stubs/run/azurite.pid.
set -euo pipefail
cd "$(dirname "$0")"
host="${1:-devstoreaccount1}.blob.core.windows.net"
mkdir -p run
if [ ! -x node_modules/.bin/azurite-blob ]; then
    npm install --no-save --no-package-lock --prefix . azurite@3.37.0 >run/npm.log 2>&1
fi
if [ ! -f "run/$host.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" \
        -addext "subjectAltName=DNS:$host" -keyout "run/$host.key" -out "run/$host.pem" 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt "run/$host.pem" >run/ca-bundle.pem
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >>/etc/hosts
if [ -f run/azurite.pid ] && kill -0 "$(cat run/azurite.pid)" 2>/dev/null; then
    exit 0
fi
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 443 --location run/data --disableTelemetry \
    --cert "run/$host.pem" --key "run/$host.key" >run/azurite.log 2>&1 &
echo $! >run/azurite.pid
for _ in $(seq 1 100); do
    if (echo >/dev/tcp/127.0.0.1/443) 2>/dev/null; then
        exit 0
    fi
    sleep 0.2
done
echo "Azurite did not start; see stubs/run/azurite.log" >&2
exit 1
