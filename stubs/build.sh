#!/usr/bin/env bash
# Builds the native stand-ins of stubs/ and puts them beside each program and the tests.
set -eu
cd "$(dirname "$0")/.."
lib=stubs/CredProAgentHelper/libCredProAgentHelper.so
gcc -shared -fPIC -O2 -o "$lib" stubs/CredProAgentHelper/CredProAgentHelper.c
for d in 001_BeldeZa 003_BeldeZa 004_BeldeZa tests; do
  mkdir -p "$d/bin/Debug" && cp "$lib" "$d/bin/Debug/"
done
