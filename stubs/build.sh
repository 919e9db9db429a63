#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/out/ (see README, "Stand-ins").
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
