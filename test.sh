#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: installs Mono, gcc, the call-level client and
# PostgreSQL from Debian where missing, starts the server, makes its role and database, and hands
# the tests the connection string in PRIRERIA_CONNECTION.
set -e
cd "$(dirname "$0")"
packages="mono-devel gcc unixodbc odbc-postgresql postgresql"
if ! dpkg -s $packages >/dev/null 2>&1
then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
# A server still running from an earlier run is used as it is; where none answers, a socket lock left
# by a killed one would stop the start once its process id is taken again.
pg_isready -q || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; service postgresql start; }
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'prireria'\"" | grep -q 1 || su postgres -c "psql -qc \"CREATE ROLE prireria LOGIN PASSWORD 'prireria'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'prireria'\"" | grep -q 1 || su postgres -c "createdb -O prireria prireria"
export PRIRERIA_CONNECTION="Driver={PostgreSQL Unicode};Server=localhost;Port=5432;Database=prireria;Uid=prireria;Pwd=prireria"
dotnet test Prireria.slnx
