#!/usr/bin/env bash
# Runs the README's example against the stand-ins: stubs/Device answers DXM commands on 127.0.0.1:5020
# and Modbus RTU on the far end of the serial-port stand-in (stubs/serial-port.sh: /dev/ttyV0).
set -eu
cd "$(dirname "$0")/.."
out=$(mktemp -d)
dotnet build -v q -o "$out/device" stubs/Device
dotnet build -v q -o "$out/example" example
exec stubs/serial-port.sh sh -c "dotnet $out/device/Device.dll tcp 5020 serial /tmp/ttyV0-device modbus & sleep 2
dotnet $out/example/Example.dll 127.0.0.1 5020 /dev/ttyV0; code=\$?; kill \$!; exit \$code"
