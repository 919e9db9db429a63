#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/out/ (see README, "Stand-ins").
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -O2 -Wall -o out/valvalix-device device/valvalix-device.c -lm -lpthread
gcc -shared -fPIC -O2 -Wall -o out/libvalvalix-inverse-c.so inverse/valvalix-inverse-c.c -lpthread
