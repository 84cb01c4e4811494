#!/usr/bin/env bash
# Install step: Mono and PostgreSQL from Debian, PostgreSQL started, and the role and database that the
# default configuration names (buildmaster / buildmaster). Safe to run again.
set -euo pipefail
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"

if ! command -v mono >/dev/null || ! command -v pg_ctlcluster >/dev/null || ! dpkg -s mono-complete >/dev/null 2>&1; then
    $SUDO apt-get update -q
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q mono-complete postgresql
fi

if ! pg_lsclusters -h | grep -q online; then
    cluster=$(pg_lsclusters -h | head -n1 | awk '{print $1" "$2}')
    if [ -z "$cluster" ]; then
        $SUDO pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n1)" main
        cluster=$(pg_lsclusters -h | head -n1 | awk '{print $1" "$2}')
    fi
    $SUDO pg_ctlcluster $cluster start
fi

if [ -z "$SUDO" ]; then psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAc \"$1\""; }; else psql_admin() { sudo -u postgres psql -v ON_ERROR_STOP=1 -qtAc "$1"; }; fi
if [ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname='buildmaster'")" != "1" ]; then
    psql_admin "CREATE ROLE buildmaster LOGIN CREATEDB PASSWORD 'buildmaster'"
fi
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname='buildmaster'")" != "1" ]; then
    psql_admin "CREATE DATABASE buildmaster OWNER buildmaster"
fi
echo "Mono and PostgreSQL are ready."
