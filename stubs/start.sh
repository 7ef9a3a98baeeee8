#!/usr/bin/env bash
# Starts the stand-ins the print service talks to, installing what is missing (Debian, as root):
# - the cloud stand-in (stubs/cloud, Node.js) on 127.0.0.1:18500;
# - the IPP device: Debian's ippeveprinter on 127.0.0.1:8631, with the system dbus and avahi-daemon
#   it needs. It keeps the documents it gets in stubs/cloud/data/ippeveprinter/<job-id>-*.
# Both run in the background; logs are in stubs/cloud/data/. Running it again starts only what is down.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
command -v ippeveprinter >/dev/null || missing="$missing cups-ipp-utils"
command -v avahi-daemon >/dev/null || missing="$missing avahi-daemon"
command -v dbus-daemon >/dev/null || missing="$missing dbus"
command -v node >/dev/null || missing="$missing nodejs npm"
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
[ -d cloud/node_modules ] || (cd cloud && npm ci --silent --no-audit --no-fund)
data="$PWD/cloud/data"
mkdir -p "$data" /run/dbus

if ! pgrep -x dbus-daemon >/dev/null; then
  rm -f /run/dbus/pid /run/dbus/system_bus_socket
  dbus-daemon --system --fork
fi
pgrep -x avahi-daemon >/dev/null || avahi-daemon -D

wait_port() {
  for _ in $(seq 1 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done
  echo "nothing answers on port $1" >&2; return 1
}

if ! (exec 3<>/dev/tcp/127.0.0.1/8631) 2>/dev/null; then
  # a new device numbers its jobs from 1 again, so it starts with an empty spool folder
  rm -rf "$data/ippeveprinter" && mkdir -p "$data/ippeveprinter"
  # each job is "printed" by /bin/true and kept (-k); its attributes are in ippeveprinter.conf
  nohup ippeveprinter -p 8631 -k -d "$data/ippeveprinter" -c /bin/true -a "$PWD/ippeveprinter.conf" \
    "Stand-in device" >"$data/ippeveprinter.log" 2>&1 &
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/18500) 2>/dev/null; then
  nohup node cloud/server.js >"$data/cloud.log" 2>&1 &
fi
wait_port 8631
wait_port 18500
echo "cloud stand-in on http://127.0.0.1:18500, IPP device on ipp://127.0.0.1:8631/ipp/print"
