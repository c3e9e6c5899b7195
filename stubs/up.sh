#!/usr/bin/env bash
# Brings up on this machine what the service needs and cannot have here: PostgreSQL with
# db/schema.sql behind the SQL Server stand-in (127.0.0.1:14330), and the SMS gateway and push
# server stand-in (127.0.0.1:8731), whose outboxes and logs go to $CONTACTINVITATION_OUTBOX
# (default /tmp/contactinvitation). What already runs is left as it is.
set -euo pipefail
cd "$(dirname "$0")/.."
outbox=${CONTACTINVITATION_OUTBOX:-/tmp/contactinvitation}
mkdir -p "$outbox"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "nothing listens on $1" >&2; exit 1; }
as_postgres() { (cd / && runuser -u postgres -- psql -qtAc "$1"); }

listening 5432 || service postgresql start > /dev/null
wait_for 5432
[ "$(as_postgres "select 1 from pg_roles where rolname = 'contactinvitation'")" = 1 ] ||
    as_postgres "create role contactinvitation login password 'contactinvitation'"
if [ "$(as_postgres "select 1 from pg_database where datname = 'contactinvitation'")" != 1 ]; then
    as_postgres "create database contactinvitation owner contactinvitation"
    PGPASSWORD=contactinvitation psql -q -h 127.0.0.1 -U contactinvitation -f db/schema.sql contactinvitation
fi

listening 14330 || nohup /usr/bin/python3 stubs/sqlserver/tds_server.py 14330 > "$outbox/sqlserver.log" 2>&1 &
listening 8731 || nohup /usr/bin/python3 stubs/soap/soap_server.py --port 8731 \
    --sms-outbox "$outbox/sms_outbox.jsonl" --push-outbox "$outbox/push_outbox.jsonl" > "$outbox/soap.log" 2>&1 &
wait_for 14330
wait_for 8731
