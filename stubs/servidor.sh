#!/usr/bin/env bash
# Starts the stand-in servers: MariaDB with the demo ERP database (erp.sql, reloaded fresh each time)
# and the stand-in for the winphone2mysql web service (WebService/) on http://127.0.0.1:${1:-8088}/.
# Safe to run twice: a server that already answers is left running.
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORTA="${1:-8088}"
URL="http://127.0.0.1:$PORTA/winphone2mysql/index.php/main"
LOG_DB=/tmp/veldatix-mariadb.log
LOG_WS=/tmp/veldatix-webservice.log
export PATH="$PATH:/usr/sbin:/sbin"

esperar() { # esperar SECONDS COMMAND...: retries COMMAND once a second
  local fim=$((SECONDS + $1)); shift
  until "$@" >/dev/null 2>&1; do
    [ "$SECONDS" -lt "$fim" ] || return 1
    sleep 1
  done
}

banco_responde() { mariadb-admin --protocol=socket ping --silent; }
servico_responde() {
  curl -s --max-time 5 -d '{"query":"SELECT 1 AS ok","conn":{"hostname":"127.0.0.1","username":"chef","password":"chef","database":"veldatix"}}' "$URL" | grep -q '"num_rows":"1"'
}
porta_responde() { curl -s --max-time 2 -o /dev/null "http://127.0.0.1:$PORTA/"; }

# MariaDB
if ! command -v mariadbd >/dev/null 2>&1; then
  echo "Installing mariadb-server..."
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq mariadb-server >/dev/null
fi
if ! banco_responde >/dev/null 2>&1; then
  echo "Starting MariaDB (log: $LOG_DB)..."
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  if [ ! -d /var/lib/mysql/mysql ]; then
    mariadb-install-db --user=mysql --datadir=/var/lib/mysql >>"$LOG_DB" 2>&1
  fi
  nohup setsid mariadbd --user=mysql </dev/null >>"$LOG_DB" 2>&1 &
  esperar 60 banco_responde || { echo "MariaDB does not answer; see $LOG_DB" >&2; exit 1; }
fi
echo "Loading $DIR/erp.sql..."
mariadb --protocol=socket < "$DIR/erp.sql"

# web service stand-in
if ! porta_responde; then
  echo "Building the web service stand-in..."
  if ! dotnet build "$DIR/WebService/WebService.csproj" -nologo -v q -c Release >"$LOG_WS.build" 2>&1; then
    cat "$LOG_WS.build" >&2; exit 1
  fi
  echo "Starting the web service stand-in on port $PORTA (log: $LOG_WS)..."
  nohup setsid dotnet "$DIR/WebService/bin/Release/net10.0/WebService.dll" "$PORTA" </dev/null >>"$LOG_WS" 2>&1 &
fi
esperar 60 servico_responde || { echo "The web service stand-in does not answer at $URL; see $LOG_WS" >&2; exit 1; }
echo "Ready: MariaDB (database veldatix, user chef/chef) and $URL"
