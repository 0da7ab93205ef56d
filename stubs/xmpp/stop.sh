#!/usr/bin/env bash
# Stops the XMPP server that start.sh started, given the folder start.sh printed, and removes it.
dir=$1
kill "$(cat "$dir/server.pid")" 2>/dev/null || true
rm -rf "$dir"
