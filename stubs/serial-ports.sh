#!/usr/bin/env bash
# Stand-in for the two serial devices: not a real port, two linked pseudo-terminal pairs made by socat.
#   device side: DIR/devA <-> DIR/portA   (the program opens DIR/portA as Port A)
#   host side:   DIR/portB <-> DIR/hostB  (the program opens DIR/portB as Port B)
# Bytes written to devA arrive at Port A; what the bridge writes to Port B comes out of hostB.
# Usage: stubs/serial-ports.sh DIR   (runs until stopped with Ctrl+C or a signal)
set -eu
dir=${1:?usage: $0 DIR}
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)

socat pty,raw,echo=0,link="$dir/devA" pty,raw,echo=0,link="$dir/portA" &
a=$!
socat pty,raw,echo=0,link="$dir/portB" pty,raw,echo=0,link="$dir/hostB" &
b=$!
trap 'kill $a $b 2>/dev/null' EXIT INT TERM

for f in devA portA portB hostB; do
    until [ -e "$dir/$f" ]; do sleep 0.1; done
done
echo "Port A: $dir/portA   (device side, write to $dir/devA)"
echo "Port B: $dir/portB   (host side, read and write $dir/hostB)"
wait
