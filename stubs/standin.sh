#!/usr/bin/env bash
# Stand-in machine for the TLC Connector on Linux (not part of the product): lays out the stand-in
# machine folder, plugs simulated devices in and out, and starts the service under Mono.
#
#   stubs/standin.sh start [--usb N] [--pedal] [--dongle] [--ble N] [--radio on|off] [--build B] [service arguments]
#                                   Windows 10 row (build B, default 19045), N USB gauges on COM7..,
#                                   a foot switch, a BLED112 dongle on COM3, N advertising BLE gauges
#                                   ble/BLE1.. and a Bluetooth radio (on with --ble unless --radio
#                                   off), then the service in the foreground (Ctrl+C or end of input
#                                   stops it and saves settings)
#   stubs/standin.sh usb-plug COMn [Key=Value...]   plug a USB gauge in (gauge file keys: see
#                                   stubs/devices/TlcGauge.cs)
#   stubs/standin.sh usb-unplug COMn                unplug it (WMI row and port gone)
#   stubs/standin.sh dongle-plug COMn               plug a Bluegiga BLED112 dongle in
#   stubs/standin.sh dongle-unplug COMn             unplug it
#   stubs/standin.sh radio on|off                   switch the Bluetooth radio on or off
#   stubs/standin.sh ble-gauge NAME [Key=Value...]  add or change the BLE gauge ble/NAME (BLE keys,
#                                   e.g. Advertising=0, Link=0, BatteryPercent=40: see
#                                   stubs/Windows/StandInFolder.cs)
#   stubs/standin.sh set GAUGE Key=Value...         change a gauge file (GAUGE: gauges/COM7, ble/BLE1, ...)
#   stubs/standin.sh press GAUGE                    the gauge sends its value unasked
#   stubs/standin.sh pedal-plug | pedal-unplug      the HID foot switch (start --pedal plugs it)
#   stubs/standin.sh pedal-press                    one press and release of the pedal
#   stubs/standin.sh pedal-report HEX...            one raw report, e.g. 03 00 00 00 (pressed)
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

# set_keys FILE KEY=VALUE... : changes or adds Property=Value lines (written beside the folders the
# stand-ins list, so no half-written file shows up there)
set_keys() {
  local file=$1 tmp=$TLC_STANDIN/.set_keys.$$ kv
  shift
  mkdir -p "$(dirname "$file")"
  touch "$file"
  for kv in "$@"; do
    grep -v "^${kv%%=*}=" "$file" > "$tmp" || true
    echo "$kv" >> "$tmp"
    mv "$tmp" "$file"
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

pedal_plug() {
  set_keys "$TLC_STANDIN/hid/pedal/device" VendorId=0x05F3 ProductId=0x00FF "Connected=$1"
  touch "$TLC_STANDIN/hid/pedal/reports"
}

usb_unplug() {
  rm -f "$TLC_STANDIN/wmi/Win32_PnPEntity/$1"
  if [ -f "$RUN/$1.pid" ]; then
    kill "$(cat "$RUN/$1.pid")" 2>/dev/null || true
    rm -f "$RUN/$1.pid"
  fi
}

radio() {
  case ${1:-} in
    on) set_keys "$TLC_STANDIN/bluetooth/radio" State=On ;;
    off) set_keys "$TLC_STANDIN/bluetooth/radio" State=Off ;;
    *) echo "radio on|off" >&2; return 1 ;;
  esac
}

# ble_gauge NAME [KEY=VALUE...] : a new gauge advertises with its own address; keys change it
ble_gauge() {
  local name=$1 gauge=$TLC_STANDIN/ble/$1 n
  shift
  if [ ! -f "$gauge" ]; then
    mkdir -p "$TLC_STANDIN/ble"
    n=1
    while grep -qx "Address=$(printf 'C0:FF:EE:00:00:%02X' "$n")" "$TLC_STANDIN"/ble/* 2>/dev/null; do n=$((n + 1)); done
    printf '%s\n' "Address=$(printf 'C0:FF:EE:00:00:%02X' "$n")" Name=TLC-BLE Advertising=1 Link=1 Rssi=-60 \
      BatteryPercent=100 "Serial=7B$(printf '%06d' "$n")" Reference=00530427 Value=12.345 Unit=mm Battery=1 \
      > "$TLC_STANDIN/.$name.tmp" && mv "$TLC_STANDIN/.$name.tmp" "$gauge"
  fi
  [ $# -eq 0 ] || set_keys "$gauge" "$@"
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

start() {
  local usb=0 dongle=0 ble=0 state= build=19045
  while [ $# -gt 0 ]; do
    case $1 in
      --usb) usb=$2; shift 2 ;;
      --pedal) pedal_plug 1; shift ;;
      --dongle) dongle=1; shift ;;
      --ble) ble=$2; state=${state:-on}; shift 2 ;;
      --radio) state=$2; shift 2 ;;
      --build) build=$2; shift 2 ;;
      *) break ;;
    esac
  done
  row Win32_OperatingSystem os "BuildNumber=$build" "Caption=Microsoft Windows 10 Pro"
  trap 'for p in "$RUN"/*.pid; do [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null; rm -f "$p"; done' EXIT
  for ((i = 0; i < usb; i++)); do usb_plug "COM$((7 + i))"; done
  [ -n "$state" ] && radio "$state"
  for ((i = 1; i <= ble; i++)); do ble_gauge "BLE$i"; done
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
  radio) radio "$@" ;;
  dongle-plug) dongle_plug "$@" ;;
  dongle-unplug) usb_unplug "$@" ;;
  ble-gauge) ble_gauge "$@" ;;
  set) gauge=$TLC_STANDIN/$1; shift; set_keys "$gauge" "$@" ;;
  pedal-plug) pedal_plug 1 ;;
  pedal-unplug) pedal_plug 0 ;;
  pedal-press) printf '03 00 00 00\n00 00 00 00\n' >> "$TLC_STANDIN/hid/pedal/reports" ;;
  pedal-report) echo "$*" >> "$TLC_STANDIN/hid/pedal/reports" ;;
  press) gauge=$TLC_STANDIN/$1; set_keys "$gauge" "Press=$(( $(sed -n 's/^Press=//p' "$gauge" | head -1 || echo 0) + 1 ))" ;;
  *) sed -n '2,28p' "$0"; exit 1 ;;
esac
