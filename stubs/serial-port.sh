#!/usr/bin/env bash
# Stand-in for a serial port, for a machine that has none (needs root, socat and unshare).
# Runs COMMAND in a private mount namespace whose /sys/class/tty lists ttyV0, so that
# SerialPort.GetPortNames() gives /dev/ttyV0, a raw pty that socat joins to a second raw pty
# linked at /tmp/ttyV0-device: the far end, where the device stand-in (stubs/Device) listens.
# Usage: stubs/serial-port.sh COMMAND...   Exits with COMMAND's code.
set -u
if [ -z "${SERIAL_PORT_NS:-}" ]; then
  SERIAL_PORT_NS=1 exec unshare -m --propagation private "$0" "$@"
fi
mount -t tmpfs tmpfs /sys/class/tty
mkdir -p /sys/class/tty/ttyV0/device/tty
socat pty,raw,echo=0,link=/dev/ttyV0 pty,raw,echo=0,link=/tmp/ttyV0-device &
socat_pid=$!
for _ in $(seq 50); do [ -e /dev/ttyV0 ] && [ -e /tmp/ttyV0-device ] && break; sleep 0.1; done
"$@"
code=$?
kill "$socat_pid" 2>/dev/null
wait "$socat_pid" 2>/dev/null
exit $code
