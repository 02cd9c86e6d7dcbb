#!/usr/bin/env bash
# Starts the project's MariaDB (Debian's package, installed when missing) on 127.0.0.1:3318 with its
# own data folder .data/mariadb, creates the database lanvavex and its user, and loads sql/schema.sql
# and stubs/platform.sql. Safe to run again: a running server is kept, tables are made only when missing.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data="$root/.data/mariadb"
sock="$data/mariadb.sock"
port=3318
user=$(id -un)

if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --no-defaults --user="$user" --datadir="$data" --auth-root-authentication-method=normal >/dev/null
fi
client=(mariadb --no-defaults -uroot --socket="$sock")
if ! "${client[@]}" -e "SELECT 1" >/dev/null 2>&1; then
  nohup /usr/sbin/mariadbd --no-defaults --user="$user" --datadir="$data" --socket="$sock" \
    --port="$port" --bind-address=127.0.0.1 --pid-file="$data/mariadb.pid" --log-error="$data/error.log" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci >/dev/null 2>&1 &
  for _ in $(seq 60); do
    "${client[@]}" -e "SELECT 1" >/dev/null 2>&1 && break
    sleep 1
  done
fi
# mariadb-install-db leaves anonymous users that would shadow 'lanvavex'@'%' on loopback.
"${client[@]}" <<'SQL'
DELETE FROM mysql.global_priv WHERE User = '';
FLUSH PRIVILEGES;
CREATE DATABASE IF NOT EXISTS lanvavex CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'lanvavex'@'%' IDENTIFIED BY 'lanvavex';
GRANT ALL ON lanvavex.* TO 'lanvavex'@'%';
SQL
"${client[@]}" lanvavex < "$root/sql/schema.sql"
"${client[@]}" lanvavex < "$root/stubs/platform.sql"
echo "MariaDB ready on 127.0.0.1:$port (database lanvavex)"
