#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where it is missing, starts it, and loads db/schema.sql.
set -e
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start
mariadb < schema.sql
