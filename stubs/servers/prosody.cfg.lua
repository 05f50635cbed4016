-- Stand-in for the LannoFen Remote Access (XMPP) servers: Debian's Prosody on loopback, started by ./start.
run_as_root = true
data_path = "/tmp/relayhub"
modules_enabled = { "tls", "saslauth" }
c2s_ports = { 5222, 80 }
c2s_interfaces = { "127.0.0.2", "127.0.0.3" }
s2s_ports = {}
c2s_require_encryption = true
certificates = "/tmp/relayhub"
VirtualHost "relayhub.example"
