#!/usr/bin/env bash
# Starts the updater here: the stand-in build, laid out in install/ as it is installed, fed by the
# stand-in release server with the given release. The cache goes to LANRENIA_HOME when it is set.
# Usage: ./start.sh LanreNia-<version>.jar cache-<n>.zip SEQUENCE [PROTOCOL]
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build -nologo -v q -p:StandIn=true "$root/LanreNia-Updater.csproj" >/dev/null
dotnet build -nologo -v q "$root/stubs/ReleaseServer" >/dev/null
app=$root/install/updater
mkdir -p "$app" "$root/install/runtime"
cp "$root"/bin/standin/Debug/net48/LanreNia-Updater.exe* "$app/"
cp -r "$root/stubs/runtime/bin" "$root/install/runtime/"
out=$(mktemp)
dotnet "$root/stubs/ReleaseServer/bin/Debug/net10.0/ReleaseServer.dll" "$1" "$2" "$3" "${4:-9}" > "$out" &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$out"' EXIT
until origin=$(head -n 1 "$out") && [ -n "$origin" ]; do kill -0 $server; sleep 0.2; done
display=; [ -n "$DISPLAY" ] || display="xvfb-run -a"
cd "$app" && LANRENIA_ORIGIN=$origin $display mono LanreNia-Updater.exe
