#!/usr/bin/env bash
# Starts the stand-in for the game server at game-host.example (stubs/game-server.py), as root:
# points the name at this machine in /etc/hosts, makes a self-signed certificate for it (one per
# machine, so that Mono trusts a single certificate for the name, whichever checkout made it) and
# has the system and Mono trust it, then starts the server on port 443 unless something answers there.
set -e
here=$(cd "$(dirname "$0")" && pwd)
pem=/usr/local/share/game-host-example.pem
crt=/usr/local/share/ca-certificates/game-host-example.crt
grep -q '[[:space:]]game-host\.example' /etc/hosts || echo '127.0.0.1 game-host.example' >> /etc/hosts
[ -f "$pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=game-host.example \
  -addext subjectAltName=DNS:game-host.example -keyout "$pem" -out "$pem" 2>/dev/null
openssl x509 -in "$pem" | cmp -s - "$crt" || { openssl x509 -in "$pem" -out "$crt"; update-ca-certificates >/dev/null 2>&1; }
answers() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
answers && exit 0
nohup python3 "$here/game-server.py" "$pem" > "$here/game-server.log" 2>&1 &
pid=$!
until answers; do kill -0 "$pid" 2>/dev/null || { cat "$here/game-server.log"; exit 1; }; sleep 0.2; done
