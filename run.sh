#!/bin/bash
# Builds the site and serves it on http://127.0.0.1:8080/ with the SQL Server stand-in (stubs/) on 127.0.0.1:1433.
# `./run.sh` runs until Ctrl-C; `./run.sh test` runs the tests instead. Either way, all three stop at the end.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
mkdir -p data
python3 stubs/tds_sqlite.py src/schema.sql data/shop.db &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -e stderr -p "$PWD/data" -c "$PWD/nginx.conf" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ "$1" = test ]; then python3 -m pytest -q tests; else wait; fi
