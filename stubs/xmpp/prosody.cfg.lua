-- Configuration of the XMPP server the runs use: Debian's Prosody on 127.0.0.1:5222, plain
-- connections with SASL PLAIN allowed, and the user search component. start.sh fills in DATA_DIR and
-- MODULE_DIR.
run_as_root = true
daemonize = false
pidfile = "DATA_DIR/prosody.pid"
data_path = "DATA_DIR"
certificates = "DATA_DIR"
interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
s2s_ports = { }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
plugin_paths = { "MODULE_DIR" }
-- A picture travels base64 in a message body.
c2s_stanza_size_limit = 10 * 1024 * 1024
log = { info = "DATA_DIR/prosody.log"; error = "DATA_DIR/prosody.err" }
modules_enabled = { "roster", "saslauth", "disco", "vcard", "presence", "message", "offline", "ping", "posix" }
VirtualHost "127.0.0.1"
Component "search.127.0.0.1" "kchat_search"
