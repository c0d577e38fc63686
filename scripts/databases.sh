#!/usr/bin/env bash
# Installs (if missing), starts and prepares MariaDB and PostgreSQL on localhost for the
# service's shipped config (App.config) and the tests: database cdbc, user cdbc, password cdbc.
set -euo pipefail
[ "$(id -u)" = 0 ] || { echo "run as root" >&2; exit 1; }

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

service mariadb start
service postgresql start

mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS cdbc;
CREATE USER IF NOT EXISTS 'cdbc'@'localhost' IDENTIFIED BY 'cdbc';
GRANT ALL ON cdbc.* TO 'cdbc'@'localhost';
SQL

cd /tmp
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE USER cdbc PASSWORD ''cdbc''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'cdbc')\gexec
SELECT 'CREATE DATABASE cdbc OWNER cdbc' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'cdbc')\gexec
SQL
