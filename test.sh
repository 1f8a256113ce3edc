#!/bin/sh
# Installs what is missing (Mono, MariaDB, iproute2), starts MariaDB, loads db/schema.sql into
# the database "nsec", builds everything and runs the tests. Run as root on Debian.
set -e
cd "$(dirname "$0")"
missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v mariadb >/dev/null || missing="$missing mariadb-server"
command -v ip >/dev/null || missing="$missing iproute2"
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
service mariadb status >/dev/null 2>&1 || service mariadb start
# DataCon connects as root with the password written in src/Util/DataCon.cs.
PASSWORD=YOUR_DB_PASSWORD
DB="mariadb -uroot"
$DB -e "SELECT 1" >/dev/null 2>&1 || DB="mariadb -uroot -p$PASSWORD"
$DB -e "ALTER USER 'root'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('$PASSWORD');
        CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY '$PASSWORD';
        GRANT ALL ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;
        CREATE DATABASE IF NOT EXISTS nsec CHARACTER SET utf8mb4;"
mariadb -uroot -p$PASSWORD -h127.0.0.1 nsec < db/schema.sql
export MONO_IOMAP=all
dotnet build NSEC.slnx
dotnet test NSEC.slnx --no-build
