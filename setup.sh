#!/usr/bin/env bash
# Once, as root on a clean Debian machine: Debian's packages, the Access ODBC driver stand-in
# (built and registered with unixODBC) and the sample database stubs/sample.mdb. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete unixodbc unixodbc-dev odbcinst libsqlite3-dev sqlite3 gcc python3 \
    xvfb xauth trayer xdotool imagemagick >/dev/null
gcc -shared -fPIC -O2 -Wall -o /usr/local/lib/libaccessodbc.so stubs/accessodbc/accessodbc.c -lsqlite3
if ! odbcinst -q -d -n "Microsoft Access Driver (*.mdb)" >/dev/null 2>&1; then
    printf '[Microsoft Access Driver (*.mdb)]\nDescription=Access driver stand-in over SQLite\nDriver=/usr/local/lib/libaccessodbc.so\n' |
        odbcinst -i -d -r
fi
rm -f stubs/sample.mdb
sqlite3 stubs/sample.mdb < stubs/sample.sql
