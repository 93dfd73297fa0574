#!/bin/sh
# STAND-IN: the receipt printer. Debian's CUPS with printer-driver-cups-pdf: a real queue "FisYazici"
# (the default printer) that writes every job as a PDF into the printing user's ~/PDF (root: /root/PDF).
# Run as root, after apt-get update: sh stubs/Yazici/kur.sh
set -e
export DEBIAN_FRONTEND=noninteractive
dpkg -s cups printer-driver-cups-pdf >/dev/null 2>&1 || apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r >/dev/null 2>&1 && break; sleep 1; done
lpadmin -p FisYazici -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d FisYazici
lpstat -d
