#!/usr/bin/env bash
# Builds CutKeycard and starts it under mono-service in the foreground (Ctrl+C stops it).
# Writes src/bin/Release/LordaliaConfig.json when there is none (API at 127.0.0.1:$API_PORT,
# requests at run/cutkeycard.dat), unless --no-config is given: then the service writes its own.
set -e
top=$(cd "$(dirname "$0")" && pwd)
out="$top/src/bin/Release/net48"
dotnet build -c Release -nologo -v q "$top/src"
# mono-service gives the service "$out" with no closing slash, so "..\LordaliaConfig.json" names
# "net48..\LordaliaConfig.json": this link makes that the folder above, as on Windows.
ln -sfn . "$out.."
mkdir -p "$top/run/Downloads" "$top/run/registry"
if [ "$1" != --no-config ] && [ ! -f "$out/../LordaliaConfig.json" ]; then
  printf '{\n  "LordaliaAPI": "http://127.0.0.1:%s",\n  "KeyCardPath": "%s"\n}\n' "${API_PORT:-8085}" "$top/run/cutkeycard.dat" > "$out/../LordaliaConfig.json"
fi
export MONO_IOMAP=all MONO_REGISTRY_PATH="$top/run/registry" USERPROFILE="$top/run"
exec mono-service --no-daemon -d:"$out" CutKeycard.exe
