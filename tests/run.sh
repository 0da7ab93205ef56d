#!/usr/bin/env bash
# Builds everything, starts the XMPP server and the microblog server stand-in on 127.0.0.1, runs
# the tests, prints the counts and stops both servers. Installs prosody and libcurl when missing.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v prosody >/dev/null || ! dpkg -s libcurl4-openssl-dev >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq prosody libcurl4-openssl-dev
fi
# One node: the tests build KChat.csproj for net48 as a second instance, which must not run beside the first.
dotnet build KChat.sln -m:1

xmpp=$(stubs/xmpp/start.sh)
dotnet stubs/KBlogServer/bin/Debug/net10.0/KBlogServer.dll 8089 guest:GUEST_PASSWORD alice:alice-pass bob:bob-pass > "$xmpp.kblog.log" 2>&1 &
kblog=$!
trap 'kill $kblog 2>/dev/null; rm -f "$xmpp.kblog.log" "$xmpp.test.log"; stubs/xmpp/stop.sh "$xmpp"' EXIT
for _ in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/8089) 2>/dev/null && break
    sleep 0.2
done

status=0
dotnet test tests/KChat.Tests --no-build 2>&1 | tee "$xmpp.test.log" || status=$?
passed=$(grep -oE 'Passed: +[0-9]+' "$xmpp.test.log" | grep -oE '[0-9]+' | tail -1)
failed=$(grep -oE 'Failed: +[0-9]+' "$xmpp.test.log" | grep -oE '[0-9]+' | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
