#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete, xvfb, xauth, fonts-nanum, gcc), builds FireChanger
# and the stand-ins in stubs/, and runs the self-test under Xvfb as seat PC-012. Run as root from
# the project's root: bash selftest.sh
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete xvfb xauth fonts-nanum gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
dotnet build FireChanger.csproj -c Release -nologo -v q
dotnet build stubs/ETCLauncher/ETCLauncher.csproj -c Release -nologo -v q
out=bin/Release/net48 test=bin/selftest
rm -rf "$test" && mkdir -p "$test"
cp stubs/ETCLauncher/bin/Release/net48/ETCLauncher.exe "$test/"
gcc -O2 -o "$test/Geto" stubs/Geto.c
unshare --uts sh -c 'hostname PC-012 && exec xvfb-run -a mono "$0/FireChanger.exe" --self-test "$1"' "$out" "$test"
