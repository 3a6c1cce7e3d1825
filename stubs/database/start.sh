#!/usr/bin/env bash
# Stand-in for the access-control system's database: starts Debian's PostgreSQL on this machine, creates the
# role iks (password iks) and the database bastion, and (re)loads schema.sql into it. Server settings for
# /BastionServers/CreatePg: IP 127.0.0.1, port 5432, database bastion, user iks, password iks.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster 15 main
fi
read -r version cluster port status _ <<< "$(pg_lsclusters -h | head -n 1)"
[ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
as_postgres() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(as_postgres -c "select 1 from pg_roles where rolname = 'iks'")" = 1 ] ||
  as_postgres -c "create role iks login password 'iks'"
[ "$(as_postgres -c "select 1 from pg_database where datname = 'bastion'")" = 1 ] ||
  as_postgres -c "create database bastion owner iks"
PGPASSWORD=iks psql -h 127.0.0.1 -p "$port" -U iks -d bastion -v ON_ERROR_STOP=1 -q -f schema.sql
echo "database bastion ready on 127.0.0.1:$port"
