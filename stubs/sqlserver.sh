#!/bin/bash
# Stand-in for SQL Server (localhost\SOLRIRA): a local PostgreSQL server reached through
# unixODBC and Debian's PostgreSQL ODBC driver under the code's SQL Server driver names.
# Installs what is missing, starts PostgreSQL, creates the database SOLRIRA and the
# programs' logins, then runs COMMAND... with that ODBC setup.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
if ! dpkg -s odbc-postgresql unixodbc postgresql >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq odbc-postgresql unixodbc postgresql >/dev/null
fi
pg_lsclusters -h | awk '$4 != "online" {print $1, $2}' | while read -r ver name; do pg_ctlcluster "$ver" "$name" start; done
su postgres -c "psql -qX -v ON_ERROR_STOP=1" <<'SQL'
select 'create database "SOLRIRA"' where not exists (select 1 from pg_database where datname = 'SOLRIRA')\gexec
select format('create role %I login superuser password %L', u, p)
  from (values ('importuser', '<password>'), ('DB_USER_PLACEHOLDER', 'DB_PASSWORD_PLACEHOLDER')) logins(u, p)
  where not exists (select 1 from pg_roles where rolname = u)\gexec
SQL
ODBCSYSINI=$stubs PGHOSTADDR=127.0.0.1 exec "$@"
