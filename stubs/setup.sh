#!/usr/bin/env bash
# Stand-in hosts for this Linux machine, in place of what Windows and the cloud give the product:
# CUPS with a PDF printer (Windows printers), Azurite (Azure Storage) and the cloud API stand-in.
# Safe to run twice: what is installed or running already is left as it is.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
log=${CLOUDPRINT_STUBS_LOG:-/tmp/cloudprint-stubs}
mkdir -p "$log"

# Packages: CUPS, the PDF printer, libgdiplus for System.Drawing, poppler-utils for reading output
if ! command -v cupsd >/dev/null || ! [ -e /usr/lib/cups/backend/cups-pdf ] || ! ldconfig -p | grep -q libgdiplus || ! command -v pdfinfo >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y cups cups-client printer-driver-cups-pdf libgdiplus poppler-utils
fi

# CUPS, started by hand (no systemd here)
if ! lpstat -r 2>/dev/null | grep -qx "scheduler is running"; then
  pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
  for _ in $(seq 1 30); do lpstat -r 2>/dev/null | grep -qx "scheduler is running" && break; sleep 1; done
fi
# (its PPD gets cupsManualCopies, so that CUPS makes the copies that cups-pdf would drop)
if ! grep -q cupsManualCopies /etc/cups/ppd/PDF.ppd 2>/dev/null; then
  sed '1a *cupsManualCopies: True' /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd > "$log/PDF.ppd"
  lpadmin -p PDF -E -v cups-pdf:/ -P "$log/PDF.ppd"
fi
# A second printer whose PPD lists trays, so that paper sources have something to list
if ! lpstat -p Trays >/dev/null 2>&1; then
  lpadmin -p Trays -E -v file:/dev/null -m drv:///sample.drv/laserjet.ppd
fi
for p in PDF Trays; do cupsenable "$p"; cupsaccept "$p"; done

# Azurite (Azure Storage): blob on 10000, queue on 10001, in memory
if ! command -v azurite >/dev/null; then
  npm install -g azurite@3.35.0
fi
if ! (echo > /dev/tcp/127.0.0.1/10001) 2>/dev/null; then
  nohup azurite --silent --inMemoryPersistence --skipApiVersionCheck --loose \
    --blobHost 127.0.0.1 --blobPort 10000 --queueHost 127.0.0.1 --queuePort 10001 --tableHost 127.0.0.1 --tablePort 10002 \
    >"$log/azurite.log" 2>&1 &
  for _ in $(seq 1 30); do (echo > /dev/tcp/127.0.0.1/10001) 2>/dev/null && break; sleep 1; done
fi

# The cloud API stand-in, on loopback, serving the example customer until tests add theirs
api_port=${CLOUDPRINT_API_PORT:-5080}
export CLOUDAPI_DATA=${CLOUDAPI_DATA:-$log/customers.json}
[ -f "$CLOUDAPI_DATA" ] || cp "$here/CloudApi/customers.json" "$CLOUDAPI_DATA"
if ! (echo > /dev/tcp/127.0.0.1/$api_port) 2>/dev/null; then
  dotnet build "$here/CloudApi/CloudApi.csproj" -c Release -o "$log/cloudapi" >"$log/cloudapi-build.log"
  nohup dotnet "$log/cloudapi/CloudApi.dll" --urls "http://127.0.0.1:$api_port" >"$log/cloudapi.log" 2>&1 &
  for _ in $(seq 1 60); do (echo > /dev/tcp/127.0.0.1/$api_port) 2>/dev/null && break; sleep 1; done
fi
echo "stubs: CUPS (PDF, Trays), Azurite 127.0.0.1:10000/10001, cloud API http://127.0.0.1:$api_port/v1"
