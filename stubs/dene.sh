#!/usr/bin/env bash
# Starts the bridge with its stand-ins inside a fresh network namespace (needs root; build first with
# `dotnet build BackEnd.slnx`): two panels (SahtePanel) on 127.0.0.2 and 127.0.0.3, the bridge, and
# the cloud (SahteBulut) in the foreground, where "SERINO KOMUTHEX" lines are typed. Everything it
# started stops when it ends (Ctrl+C or end of input).
# Usage: stubs/dene.sh [TOKEN]   TOKEN: the one the cloud accepts; by default the bridge's own.
set -eu
cd "$(dirname "$0")/.."
export KOPRU_TOKEN=dene-koprusu-0123456789abcdefghijklmnopqrst
export BULUT_TOKEN=${1:-$KOPRU_TOKEN}
exec unshare -n bash -c '
  ip link set lo up && ip route add 255.255.255.255/32 dev lo
  trap "kill \$(jobs -p) 2>/dev/null; wait" EXIT
  cikti=bin/Debug/net10.0
  dotnet stubs/SahtePanel/$cikti/SahtePanel.dll 127.0.0.2 GIRIS-KAPISI 4 127.0.0.1 &
  dotnet stubs/SahtePanel/$cikti/SahtePanel.dll 127.0.0.3 SPOR-SALONU 2 127.0.0.1 &
  PanelBridge__BulutWsUrl=ws://127.0.0.1:8765/ PanelBridge__Token=$KOPRU_TOKEN PanelBridge__TestPanelIp=127.0.0.2 \
  PanelBridge__PanelEslesmeleri__PANEL1=127.0.0.2 PanelBridge__PanelEslesmeleri__PANEL2=127.0.0.3 \
  PanelBridge__PanelEslesmeleri__PANEL3=127.0.0.4 \
    dotnet BradaDex/$cikti/BradaDex.dll &
  dotnet stubs/SahteBulut/$cikti/SahteBulut.dll 8765 "$BULUT_TOKEN"
'
