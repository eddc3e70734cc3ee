#!/usr/bin/env bash
# Starts the stand-in of the MES database: Debian's MariaDB on 127.0.0.1 with a fresh data folder,
# loads stubs/sajet.sql into it and leaves the server running.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
conn=(--protocol=tcp -h 127.0.0.1 -u root)
mariadb-admin "${conn[@]}" shutdown 2>/dev/null && sleep 2 || true
data=$(mktemp -d)
mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$data" --auth-root-authentication-method=normal >/dev/null
nohup mariadbd --no-defaults --user="$(id -un)" --datadir="$data" --socket="$data/mysqld.sock" \
  --bind-address=127.0.0.1 --port=3306 --lower-case-table-names=1 >"$data/mariadbd.log" 2>&1 &
for i in $(seq 60); do mariadb "${conn[@]}" -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
mariadb "${conn[@]}" < "$here/sajet.sql"
echo "SAJET database running on 127.0.0.1:3306 (data in $data)"
