#!/usr/bin/env bash
# Starts ifxnmpcfg under Mono against the stand-in Windows machine (stubs/windows.sh), laid out in
# $STANDIN_WINDOWS (default /tmp/ifxnmpcfg-windows) when that folder is not there yet, so that
# runs one after another see each other's changes. The arguments go to ifxnmpcfg as they are.
set -e
here=$(cd "$(dirname "$0")" && pwd)
windows=${STANDIN_WINDOWS:-/tmp/ifxnmpcfg-windows}
exe="$here/ifxnmpcfg/bin/Release/net48/ifxnmpcfg.exe"
[ -f "$exe" ] || dotnet build -c Release -v q "$here/ifxnmpcfg/ifxnmpcfg.csproj" >&2
[ -d "$windows" ] || bash "$here/stubs/windows.sh" "$windows"
echo "stand-in Windows: $windows/Windows/Microsoft.NET/Framework" >&2
MONO_REGISTRY_PATH="$windows/registry" exec mono "$exe" "$@"
