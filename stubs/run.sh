#!/usr/bin/env bash
# Starts reporter_tool.exe on the sample data: usage `bash stubs/run.sh MODE` after `dotnet build`.
# A new run folder (RUN_DIR, default run/ at the top of the checkout) gets the sample PSQL databases
# (sample.sql), Velvatra4.ini and Sm_InFD2.DAT; the built program is copied in on every run. The SQL
# Server stand-in serves usage.db there, on the port that SQLDb names, while the program runs; event
# log entries land under eventlog/ there.
set -u
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
run=${RUN_DIR:-$top/run}
mkdir -p "$run"
run=$(cd "$run" && pwd)
if [ ! -f "$run/VELSYS.db" ]; then
  (cd "$run" && sqlite3 < "$here/sample.sql") || exit 1
  cp "$here/Velvatra4.ini" "$here/Sm_InFD2.DAT" "$run/"
fi
cp "$top"/src/bin/Debug/net48/* "$run/" || exit 1
port=$(grep -o 'Data Source=localhost,[0-9]*' "$run/reporter_tool.exe.config" | cut -d, -f2)
mono "$here/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe" "$port" "$run/usage.db" "$top/src/UsageDb.sql" > "$run/sqlserver.log" 2>&1 &
server=$!
for _ in $(seq 50); do grep -q listening "$run/sqlserver.log" && break; sleep 0.2; done
cd "$run"
MONO_EVENTLOG_TYPE="local:$run/eventlog" mono reporter_tool.exe "$@"
rc=$?
kill "$server"
wait "$server" 2>/dev/null
exit $rc
