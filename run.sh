#!/usr/bin/env bash
# ./run.sh FOLDER [ARGS...]: builds FOLDER (tests or example) and runs its .exe under Wine.
set -e
cd "$(dirname "$0")"
folder=${1:?usage: ./run.sh FOLDER [ARGS...]}
shift
if ! command -v wine >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64
fi
export WINEDEBUG=-all
dotnet build -c Release -v q -nologo "$folder" >&2
project=$(basename "$folder"/*.csproj .csproj)
exec wine "$folder"/bin/Release/net10.0/win-*/"$project".exe "$@"
