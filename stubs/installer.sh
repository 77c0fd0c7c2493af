#!/bin/sh
# Stand-in for the client's update installer. Called as `installer --update-install <target>`, it
# installs the app it carries (the package.json below) into <target>/resources/app.
[ $# -eq 2 ] && [ "$1" = --update-install ] && [ -d "$2" ] || { echo "usage: $0 --update-install <target>" >&2; exit 2; }
mkdir -p "$2/resources/app" && cat > "$2/resources/app/package.json" <<'APP'
{"name":"client","version":"0.0.0"}
APP
