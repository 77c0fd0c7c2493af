#!/bin/sh
# Stand-in for the desktop client, copied into the target folder under the name the helper starts:
# each start adds a line to started.log beside it.
echo "started $*" >> "$(dirname "$0")/started.log"
