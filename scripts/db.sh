#!/usr/bin/env bash
# Starts PostgreSQL 15 and creates the login role du (password du) when missing.
# With a database name as argument, also creates that database and the Mecanus stand-in database (mecanus),
# loading Sql/schema.sql, stubs/personal.sql and stubs/mecanus.sql when they are empty.
set -e
cd "$(dirname "$0")/.."
pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
psql_pg() { su postgres -c "psql -qtAX $*"; }
[ "$(psql_pg "-c \"select 1 from pg_roles where rolname='du'\"")" = 1 ] ||
  psql_pg "-c \"create role du login superuser password 'du'\""
[ -n "$1" ] || exit 0
export PGPASSWORD=du
for db in "$1" mecanus; do
  [ "$(psql_pg "-c \"select 1 from pg_database where datname='$db'\"")" = 1 ] || psql_pg "-c \"create database $db owner du\""
done
q() { psql -qtAX -h 127.0.0.1 -U du -v ON_ERROR_STOP=1 "$@"; }
if [ "$(q -d "$1" -c "select to_regclass('proceso') is not null")" != t ]; then
  q -d "$1" -f src/DistribucionUtilidades/Sql/schema.sql -f stubs/personal.sql
fi
if [ "$(q -d mecanus -c "select to_regclass('saldo_cuenta') is not null")" != t ]; then
  q -d mecanus -f stubs/mecanus.sql
fi
