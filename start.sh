#!/usr/bin/env bash
# Builds the example and runs it against a copy of the sample stand-in server, outside the checkout.
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d)
cp -r stubs/sample-server "$work/servers"
dotnet build examples/ListAndBackup -nologo -v q
VMWAREBACKUP_SERVERS="$work/servers" MONO_IOMAP=all mono examples/ListAndBackup/bin/Debug/net48/ListAndBackup.exe esx1 root secret web01 "$work/backup"
echo "(server and backup left in $work)"
