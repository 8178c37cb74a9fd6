#!/bin/bash
# Makes PostgreSQL ready for the SQL Server stand-in (Debian's package); harmless to run again.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
if ! pg_isready -q; then
    # a server stopped without shutting down leaves its pid and lock files behind
    pgrep -x postgres >/dev/null || rm -f "/var/lib/postgresql/$version/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.*
    pg_ctlcluster "$version" main start
fi
# the password of the stand-in's PostgreSQL setting, and its database
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'rfid_tms'\"" | grep -q 1 || su postgres -c "createdb rfid_tms"
