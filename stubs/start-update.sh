#!/bin/sh
# Stands in for the client's part of starting an update: lays out <folder>/app as a target with the
# client marker and the stand-in client, puts the stand-in installer carrying <version> beside a new
# plan in <folder>, starts the built helper on it and exits without waiting, as the client quits.
# Usage: sh stubs/start-update.sh <folder> <version>
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1/app"
dir=$(cd "$1" && pwd)
touch "$dir/app/.xiaobei-local-client"
cp "$here/client.sh" "$dir/app/XiaobeiLocal.exe"
sed "s/\"0.0.0\"/\"$2\"/" "$here/installer.sh" > "$dir/installer"
chmod +x "$dir/installer"
cat > "$dir/plan.json" <<PLAN
{"schema":1,"id":"$(cat /proc/sys/kernel/random/uuid)","target":"$dir/app","statusFile":"$dir/status.json",
"cancelFile":"$dir/cancel","installer":"$dir/installer","bytes":$(stat -c %s "$dir/installer"),
"sha256":"$(sha256sum "$dir/installer" | cut -d' ' -f1)","version":"$2","pid":$$}
PLAN
mono "$here/../src/bin/Debug/net48/UpdateRunner.exe" "$dir/plan.json" &
