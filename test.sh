#!/usr/bin/env bash
# Builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
make -C stubs/pkcs11
xvfb-run -a dotnet test Security.sln
