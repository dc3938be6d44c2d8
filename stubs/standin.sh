#!/usr/bin/env bash
# Stand-in machine for the TLC Connector on Linux (not part of the product): lays out the stand-in
# machine folder, plugs simulated devices in and out, and starts the service under Mono.
#
#   stubs/standin.sh start [--usb N] [--dongle] [--ble N] [service arguments, e.g. --simulated]
#                                   Windows 10 row, N USB gauges on COM7.., a BLED112 dongle on COM3,
#                                   N BLE gauges ble/gauge1.., then the service in the foreground
#                                   (Ctrl+C or end of input stops it and saves settings)
#   stubs/standin.sh usb-plug COMn [Key=Value...]   plug a USB gauge in (gauge file keys: see
#                                   stubs/devices/TlcGauge.cs)
#   stubs/standin.sh usb-unplug COMn                unplug it (WMI row and port gone)
#   stubs/standin.sh dongle-plug COMn               plug a Bluegiga BLED112 dongle in
#   stubs/standin.sh dongle-unplug COMn             unplug it
#   stubs/standin.sh ble-gauge NAME [Key=Value...]  add or change the BLE gauge ble/NAME (keys: see
#                                   stubs/Windows/StandInFolder.cs and stubs/devices/TlcGauge.cs)
#   stubs/standin.sh set GAUGE Key=Value...         change a gauge file (GAUGE: gauges/COM7,
#                                   ble/gauge1, ...; e.g. ble/gauge1 Link=0 drops its link)
#   stubs/standin.sh press GAUGE                    the gauge sends its value unasked
#
# The run folder is $TLC_RUN (default ./run): the service's working folder, where the COMn links
# appear. The stand-in machine folder is $TLC_STANDIN (default <run folder>/standin).
# Needs a build (dotnet build TlcConnector.sln), mono and socat.
set -euo pipefail

ROOT=$(cd "$(dirname "$0")/.." && pwd)
BIN=${TLC_BIN:-$ROOT/002_Bluegiga/src/TlcConnector/bin/Debug/net48}
DEVICES=$ROOT/stubs/devices
mkdir -p "${TLC_RUN:-run}"
RUN=$(cd "${TLC_RUN:-run}" && pwd)
export TLC_STANDIN=${TLC_STANDIN:-$RUN/standin}

# row CLASS NAME LINE... : one WMI row of the simulated PC
row() {
  mkdir -p "$TLC_STANDIN/wmi/$1"
  local file=$TLC_STANDIN/wmi/$1/$2
  shift 2
  printf '%s\n' "$@" > "$file.tmp" && mv "$file.tmp" "$file"
}

# set_keys FILE KEY=VALUE... : changes or adds Property=Value lines
set_keys() {
  local file=$1 kv
  shift
  mkdir -p "$(dirname "$file")"
  touch "$file"
  for kv in "$@"; do
    grep -v "^${kv%%=*}=" "$file" > "$file.tmp" || true
    echo "$kv" >> "$file.tmp"
    mv "$file.tmp" "$file"
  done
}

# wait_link PATH : until socat made the link
wait_link() {
  for _ in $(seq 50); do [ -e "$1" ] && return 0; sleep 0.1; done
  echo "no $1" >&2
  return 1
}

usb_plug() {
  local port=$1 gauge=$TLC_STANDIN/gauges/$1
  shift
  [ -f "$gauge" ] || set_keys "$gauge" "Serial=7U$(printf '%04d' "${port#COM}")" Reference=00530427 Value=12.345 Unit=mm Battery=1
  [ $# -gt 0 ] && set_keys "$gauge" "$@"
  socat pty,raw,echo=0,link="$RUN/$port" EXEC:"mono $DEVICES/TlcUsbGauge/bin/Debug/net48/TlcUsbGauge.exe $gauge" &
  echo $! > "$RUN/$port.pid"
  wait_link "$RUN/$port"
  row Win32_PnPEntity "$port" "Caption=USB Serial Port ($port)" "DeviceID=USB\\VID_0403&PID_6001\\TLC$port" \
    Manufacturer=FTDI ConfigManagerErrorCode=0
}

usb_unplug() {
  rm -f "$TLC_STANDIN/wmi/Win32_PnPEntity/$1"
  if [ -f "$RUN/$1.pid" ]; then
    kill "$(cat "$RUN/$1.pid")" 2>/dev/null || true
    rm -f "$RUN/$1.pid"
  fi
}

# The BLED112 program reaches the gauges of $TLC_STANDIN/ble, which socat passes on to it.
dongle_plug() {
  local port=$1
  socat pty,raw,echo=0,link="$RUN/$port" EXEC:"mono $DEVICES/Bled112/bin/Debug/net48/Bled112.exe" &
  echo $! > "$RUN/$port.pid"
  wait_link "$RUN/$port"
  row Win32_PnPEntity "$port" "Caption=Bluegiga Bluetooth Low Energy ($port)" "DeviceID=USB\\VID_2458&PID_0001\\1" \
    Manufacturer=Bluegiga ConfigManagerErrorCode=0
}

# ble_gauge NAME KEY=VALUE... : a new gauge gets the next address and serial number
ble_gauge() {
  local gauge=$TLC_STANDIN/ble/$1 n
  shift
  if [ ! -f "$gauge" ]; then
    mkdir -p "$TLC_STANDIN/ble"
    n=$(( $(ls "$TLC_STANDIN/ble" | wc -l) + 1 ))
    set_keys "$gauge" "Address=0xC0FFEE00$(printf '%04X' "$n")" Name=TLC-BLE "Serial=7B$(printf '%04d' "$n")" \
      Reference=00530319 Value=12.345 Unit=mm Battery=1 BatteryPercent=100 SleepDelay=10 Rssi=-60 Advertising=1 Link=1
  fi
  [ $# -gt 0 ] && set_keys "$gauge" "$@"
  return 0
}

start() {
  local usb=0 dongle=0 ble=0
  while [ $# -gt 0 ]; do
    case $1 in
      --usb) usb=$2; shift 2 ;;
      --dongle) dongle=1; shift ;;
      --ble) ble=$2; shift 2 ;;
      *) break ;;
    esac
  done
  row Win32_OperatingSystem os BuildNumber=19045 "Caption=Microsoft Windows 10 Pro"
  trap 'for p in "$RUN"/*.pid; do [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null; rm -f "$p"; done' EXIT
  for ((i = 0; i < usb; i++)); do usb_plug "COM$((7 + i))"; done
  for ((i = 1; i <= ble; i++)); do ble_gauge "gauge$i"; done
  [ "$dongle" = 1 ] && dongle_plug COM3
  cd "$RUN"
  LD_PRELOAD=$BIN/libserialshim.so MONO_IOMAP=all mono "$BIN/TlcConnector.exe" "$@"
}

command=${1:-}
shift || true
case $command in
  start) start "$@" ;;
  usb-plug) usb_plug "$@" ;;
  usb-unplug) usb_unplug "$@" ;;
  dongle-plug) dongle_plug "$@" ;;
  dongle-unplug) usb_unplug "$@" ;;
  ble-gauge) ble_gauge "$@" ;;
  set) gauge=$TLC_STANDIN/$1; shift; set_keys "$gauge" "$@" ;;
  press) gauge=$TLC_STANDIN/$1; set_keys "$gauge" "Press=$(( $(sed -n 's/^Press=//p' "$gauge" | head -1 || echo 0) + 1 ))" ;;
  *) sed -n '2,22p' "$0"; exit 1 ;;
esac
