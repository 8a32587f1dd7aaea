#!/usr/bin/env bash
# Installs the prerequisites (Debian packages, the PowerShell dotnet tool into .tools); idempotent.
set -e
cd "$(dirname "$0")/.."
missing=""
for p in mono-complete osslsigncode gcc; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
