#!/usr/bin/env bash
# Installs what is missing, starts the hosts the program talks to, all on this machine, then builds
# and either passes the tests ("test") or runs the service in this console until Ctrl-C ("start");
# "hosts" only starts the hosts and leaves them running, "stop" stops them.
# The hosts, stopped again on exit:
#   PostgreSQL   localhost:55432  the database of db/ (schema and sample data, loaded fresh each time)
#   bank.js      localhost:58080  stand-in for the bank's payment REST API
#   sms.js       localhost:58081  stand-in for the SMS SOAP service
#   smtp.js      localhost:2525   stand-in for the mail server (STARTTLS with a local CA)
#   Azurite      127.0.0.1:10000  the Azure Storage emulator, holding the merchant logo blob
# Logs, outboxes and data live under /tmp/elridor-hosts.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
hosts=/tmp/elridor-hosts

install_missing() {
  local missing=""
  for p in mono-complete libgdiplus ca-certificates-mono postgresql openssl curl nodejs npm; do
    dpkg -s "$p" >/dev/null 2>&1 || command -v "$p" >/dev/null || missing="$missing $p"
  done
  if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
  fi
  (cd "$root/stubs" && npm install --no-audit --no-fund --silent)
  if [ ! -f "$hosts/tls/server.crt" ]; then
    mkdir -p "$hosts/tls" && cd "$hosts/tls"
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=elriDor local CA" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
    printf "subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\n" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 3650 -extfile server.ext 2>/dev/null
    cp ca.crt /usr/local/share/ca-certificates/elridor-local-ca.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
    cd "$root"
  fi
}

wait_port() {
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "no host on $1:$2" >&2
  return 1
}

stop_hosts() {
  for pidfile in "$hosts"/*.pid; do
    [ -f "$pidfile" ] || continue
    local pid
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$pidfile"
  done
  local pgbin
  pgbin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
  [ -f "$hosts/pg/postmaster.pid" ] && su postgres -c "$pgbin/pg_ctl -D $hosts/pg -m fast -w stop" >/dev/null || true
}

start_hosts() {
  stop_hosts
  mkdir -p "$hosts"
  rm -rf "$hosts/azurite" "$hosts/mail-outbox" "$hosts/sms-outbox.jsonl"
  local pgbin
  pgbin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
  if [ ! -f "$hosts/pg/PG_VERSION" ]; then
    install -d -o postgres "$hosts/pg"
    su postgres -c "$pgbin/initdb -A trust -U postgres -D $hosts/pg" >/dev/null
  fi
  su postgres -c "$pgbin/pg_ctl -D $hosts/pg -l $hosts/pg/server.log -o '-p 55432 -k /tmp -c listen_addresses=localhost' -w start" >/dev/null
  psql -q -h localhost -p 55432 -U postgres -c "drop database if exists elridor" -c "drop role if exists elridor" \
    -c "create role elridor login password 'elridor'" -c "create database elridor owner elridor"
  psql -q -h localhost -p 55432 -U elridor -d elridor -v ON_ERROR_STOP=1 -f "$root/db/schema.sql" -f "$root/db/sample-data.sql"

  cd "$hosts"
  nohup node "$root/stubs/bank.js" > bank.log 2>&1 & echo $! > bank.pid
  SMS_OUTBOX=$hosts/sms-outbox.jsonl nohup node "$root/stubs/sms.js" > sms.log 2>&1 & echo $! > sms.pid
  SMTP_KEY=$hosts/tls/server.key SMTP_CERT=$hosts/tls/server.crt SMTP_OUTBOX=$hosts/mail-outbox \
    nohup node "$root/stubs/smtp.js" > smtp.log 2>&1 & echo $! > smtp.pid
  nohup "$root/stubs/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$hosts/azurite" \
    --skipApiVersionCheck --silent > azurite.log 2>&1 & echo $! > azurite.pid
  cd "$root"
  wait_port localhost 58080 && wait_port localhost 58081 && wait_port localhost 2525 && wait_port 127.0.0.1 10000
  local sas
  sas=$(grep -o "merchantlogos?[^']*" "$root/db/sample-data.sql" | cut -d'?' -f2)
  curl -sf -X PUT -H "Content-Length: 0" "http://127.0.0.1:10000/devstoreaccount1/merchantlogos?restype=container&$sas" >/dev/null
  curl -sf -X PUT -H "x-ms-blob-type: BlockBlob" --data-binary "@$root/db/merchant-logo.png" \
    "http://127.0.0.1:10000/devstoreaccount1/merchantlogos/merchant.png?$sas" >/dev/null
}

case "${1:-}" in
  test)
    install_missing
    start_hosts
    trap stop_hosts EXIT
    dotnet build "$root/src" -nologo -v q
    MONO_IOMAP=all dotnet test "$root/tests/elriDor.Tests" -nologo
    ;;
  start)
    install_missing
    start_hosts
    trap stop_hosts EXIT
    dotnet build "$root/src" -nologo -v q
    cd "$root/src/bin/Debug/net48"
    MONO_IOMAP=all mono elriDor.exe --console
    ;;
  hosts)
    install_missing
    start_hosts
    ;;
  stop)
    stop_hosts
    ;;
  *)
    echo "usage: stubs/run.sh test|start|hosts|stop" >&2
    exit 2
    ;;
esac
