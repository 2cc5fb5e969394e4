#!/usr/bin/env bash
# Installs what the build needs (Debian's packages), builds every program and runs the tests.
set -u
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v mono-service >/dev/null \
   || ! command -v msiinfo >/dev/null || ! command -v osslsigncode >/dev/null || [ ! -f /usr/include/openssl/evp.h ]; then
  apt-get update -q && apt-get install -y -q mono-complete xvfb xauth gcc msitools osslsigncode openssl libssl-dev || exit 1
fi
export MONO_IOMAP=all
# Where Mono finds the native stand-ins when a program is loaded from elsewhere (the tests).
export LD_LIBRARY_PATH="$PWD/stubs/CredProAgentHelper:$PWD/stubs/LocalAccounts${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
[ -x stubs/build.sh ] && { bash stubs/build.sh || exit 1; }

failed=""
for s in UpdateServer/UpdateServer CloudServer/CloudServer; do
  dotnet build "stubs/$s.csproj" -nologo -v q >/dev/null || exit 1
done
for p in 001_BeldeZa/AgentRequestViewer 002_part/ReleaseUpdater 003_BeldeZa/CredProAgentNotifier \
         004_BeldeZa/CredProAgent 006_BeldeZa/UACExtNotifier; do
  if ! dotnet build "$p.csproj" -nologo -v q > "/tmp/build-$(basename "$p").log" 2>&1; then
    failed="$failed $p"
  fi
done
[ -n "$failed" ] && echo "Projects that do not build yet:$failed (see /tmp/build-*.log)"

xvfb-run -a dotnet test tests/Product.Tests.csproj -nologo
