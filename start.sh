#!/usr/bin/env bash
# Starts dvp2_tuner with an echo board (socat) on a pseudo-terminal in /tmp.
#   ./start.sh        the board on the USBXpress link (stubs/SIUSBXP.cs opens SIUSBXP_PORT)
#   ./start.sh uart   the board on the UART link (the SERIALCOMM value the CP210x driver writes)
set -e
cd "$(dirname "$0")"
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
gcc -shared -fPIC -o stubs/libmodemlines.so stubs/modemlines.c -ldl
dotnet build src -v q -nologo
board=/tmp/dvp2_tuner-${1:-usb}
socat pty,raw,echo=0,link=$board exec:cat &
trap 'kill $!' EXIT
while [ ! -e $board ]; do sleep 0.1; done
if [ "$1" = uart ]; then
    csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"HARDWARE\\\\DEVICEMAP\\\\SERIALCOMM\").SetValue(\"\\\\Device\\\\Silabser0\", \"$board\");"
else
    export SIUSBXP_PORT=$board
fi
LD_PRELOAD=$PWD/stubs/libmodemlines.so mono src/bin/Debug/net48/dvp2_tuner.exe
