#!/usr/bin/env bash
# Update-server stand-in: serves, over HTTPS on this machine, the folder that publish.py writes,
# under the host of the app's Product.UpdateOrigin, in place of the real update server.
# Run as root; safe to run again (it restarts the server). It makes a test CA and a server
# certificate for that host with openssl, has the system store (and so Mono, through
# ca-certificates-mono) trust the CA, points the host at this machine by a line in /etc/hosts
# (the address is the setting CYLEREN_UPDATE_ADDRESS), and serves with python3's http.server.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
host=$(sed -n 's|.*UpdateOrigin="https://\([^"]*\)".*|\1|p' "$here/../../003_CyleRen/src/Product.cs")
address=${CYLEREN_UPDATE_ADDRESS:-127.0.0.1}
site=${CYLEREN_UPDATE_SITE:-$here/site}
state=/var/lib/cyleren-update-server
mkdir -p "$site" "$state"
cd "$state"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=CyleRen update test CA" 2>/dev/null
fi
if [ ! -f "server-$host.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -keyout "server-$host.key" -out server.csr -subj "/CN=$host" 2>/dev/null
  printf 'subjectAltName=DNS:%s\n' "$host" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -extfile server.ext -out "server-$host.crt" 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/cyleren-update-test-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/cyleren-update-test-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
grep -qx "$address $host" /etc/hosts || printf '%s %s\n' "$address" "$host" >> /etc/hosts
if [ -f server.pid ]; then kill "$(cat server.pid)" 2>/dev/null || true; sleep 0.5; fi
python3 - "$site" "$address" "server-$host.crt" "server-$host.key" > server.log 2>&1 <<'PY' &
import functools, http.server, ssl, sys
site, address, certificate, key = sys.argv[1:5]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
server = http.server.ThreadingHTTPServer((address, 443), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
PY
echo $! > server.pid
for _ in $(seq 50); do
  if curl -s -o /dev/null --cacert ca.crt "https://$host/"; then echo "serving $site at https://$host/"; exit 0; fi
  sleep 0.2
done
cat server.log >&2; exit 1
