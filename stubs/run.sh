#!/usr/bin/env bash
# Runs a command beside the stand-in for the device (see device.py and modemlines.c): builds the
# modem-line library and preloads it into the command, starts one device.py for each --device
# given, and stops them when the command exits.
#   stubs/run.sh [--device rtu|ascii LINK | --device tcp PORT]... COMMAND [ARGS]...
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
lib="$stubs/modemlines.so"
if [ ! "$lib" -nt "$stubs/modemlines.c" ]; then
  gcc -shared -fPIC -O2 -o "$lib" "$stubs/modemlines.c" -ldl || exit 1
fi
pids=()
trap '[ ${#pids[@]} = 0 ] || kill "${pids[@]}" 2>/dev/null; wait' EXIT
while [ "${1:-}" = --device ]; do
  /usr/bin/python3 "$stubs/device.py" "$2" "$3" &
  pids+=($!)
  shift 3
done
[ ${#pids[@]} = 0 ] || sleep 1
LD_PRELOAD="$lib" "$@"
