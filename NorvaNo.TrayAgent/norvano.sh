#!/bin/sh
# NorvaNo launcher, the app-menu entry's Exec: starts the tray from the install folder.
exec "$(dirname "$(readlink -f "$0")")/NorvaNo" "$@"
