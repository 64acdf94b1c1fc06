#!/usr/bin/env bash
# Runs COMMAND with the stand-ins of this machine started: PostgreSQL (database erp), the SQL Server
# stand-in on 127.0.0.1:1433 and the NetGSM stand-in on 127.0.0.1:8089 (user erp-user, password
# erp-pass, outbox stubs/netgsm-outbox.txt). Stops what it started and exits with COMMAND's code.
set -u
here=$(cd "$(dirname "$0")" && pwd)
pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1, $2}') start 2>/dev/null
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" || exit 1
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'erp'\"" | grep -q 1 || su postgres -c "createdb erp" || exit 1
for stub in SqlServer Netgsm; do
    dotnet build -c Release -v q -nologo "$here/$stub" > /dev/null || exit 1
done
export NETGSM_OUTBOX="$here/netgsm-outbox.txt"
dotnet "$here/SqlServer/bin/Release/net10.0/SqlServer.dll" "$here/../src/Database/ERP.sql" 1433 &
pids=$!
dotnet "$here/Netgsm/bin/Release/net10.0/Netgsm.dll" erp-user erp-pass 8089 "$NETGSM_OUTBOX" &
pids="$pids $!"
trap 'kill $pids 2> /dev/null' EXIT
for port in 1433 8089; do
    for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/$port) 2> /dev/null && break; sleep 1; done
done
"$@"
