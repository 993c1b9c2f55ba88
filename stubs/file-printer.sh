#!/usr/bin/env bash
# Printer stand-in: a CUPS queue, WebPrint_Test, whose device is a file instead of a printer.
# Each job's PostScript (Generic PostScript driver) lands in /tmp/WebPrint_Test.ps.
# Run as root; starts cupsd when it is not running.
set -euo pipefail

conf=/etc/cups/cups-files.conf
if ! grep -q '^FileDevice Yes' "$conf"; then
    echo 'FileDevice Yes' >> "$conf"
    # A running scheduler reads the setting only when it starts.
    pkill -x cupsd && sleep 1 || true
fi

if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
    mkdir -p /run/cups
    cupsd
    for _ in $(seq 1 50); do
        lpstat -r 2>/dev/null | grep -q 'is running' && break
        sleep 0.2
    done
fi

lpadmin -p WebPrint_Test -E -v file:///tmp/WebPrint_Test.ps -m drv:///sample.drv/generic.ppd
echo "WebPrint_Test prints to /tmp/WebPrint_Test.ps"
