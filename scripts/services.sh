#!/usr/bin/env bash
# Installs (when missing) and starts the services the tests and the example use, all on
# 127.0.0.1: MariaDB (OP and ERP databases), Redis, PostgreSQL (CAP storage). Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v redis-server >/dev/null || missing+=(redis-server)
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# MariaDB
if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS elrolin_op CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS elrolin_erp_t1 CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'elrolin'@'localhost' IDENTIFIED BY 'elrolin';
CREATE USER IF NOT EXISTS 'elrolin'@'127.0.0.1' IDENTIFIED BY 'elrolin';
GRANT ALL ON elrolin_op.* TO 'elrolin'@'localhost';
GRANT ALL ON elrolin_op.* TO 'elrolin'@'127.0.0.1';
GRANT ALL ON elrolin_erp_t1.* TO 'elrolin'@'localhost';
GRANT ALL ON elrolin_erp_t1.* TO 'elrolin'@'127.0.0.1';
SQL
mysql -uroot elrolin_op < src/Schema/op.mysql.sql
mysql -uroot elrolin_erp_t1 < src/Schema/erp.mysql.sql

# Redis
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' >/dev/null

# PostgreSQL (CAP storage)
PGVER=$(ls /usr/lib/postgresql | sort -n | tail -1)
[ -d "/etc/postgresql/$PGVER/main" ] || pg_createcluster "$PGVER" main >/dev/null
pg_ctlcluster "$PGVER" main status >/dev/null 2>&1 || pg_ctlcluster "$PGVER" main start
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='elrolin'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE USER elrolin WITH PASSWORD 'elrolin'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='elrolin_cap'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE DATABASE elrolin_cap OWNER elrolin\""
echo "services: ok"
