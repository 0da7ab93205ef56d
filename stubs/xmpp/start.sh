#!/usr/bin/env bash
# Starts the XMPP server for a run: installs Debian's prosody when it is missing, runs it on
# 127.0.0.1:5222 with its data in a new temporary folder, and registers the accounts the runs use.
# Prints the folder; stop.sh takes it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v prosody >/dev/null; then
    apt-get update -qq >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq prosody >&2
fi
dir=$(mktemp -d /tmp/kchat-xmpp.XXXXXX)
sed "s|DATA_DIR|$dir|g; s|MODULE_DIR|$here|g" "$here/prosody.cfg.lua" > "$dir/prosody.cfg.lua"
prosody --config "$dir/prosody.cfg.lua" >"$dir/stdout.log" 2>&1 &
echo $! > "$dir/server.pid"
for _ in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/5222) 2>/dev/null && break
    sleep 0.2
done
for account in guest:GUEST_PASSWORD alice:alice-pass bob:bob-pass; do
    prosodyctl --config "$dir/prosody.cfg.lua" register "${account%%:*}" 127.0.0.1 "${account#*:}" >&2
done
echo "$dir"
