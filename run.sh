#!/usr/bin/env bash
# Brings up what ZenSVC needs on this machine: MariaDB with src/schema.sql in place of
# DB2, dovecot (stubs/dovecot.conf) in place of the ESA mailbox and the Zendesk
# stand-in (stubs/ZendeskStandIn), all on 127.0.0.1 as App.config says; then
#   bash run.sh test    builds and runs the tests
#   bash run.sh start   builds ZenSVC and runs it in the foreground under mono-service
# The run folder (ZENSVC_RUN, /tmp/zensvc by default) holds the event log, the
# mailbox, tickets.json and the logs.
set -eu
cd "$(dirname "$0")"
RUN=${ZENSVC_RUN:-/tmp/zensvc}
export ZENSVC_RUN=$RUN MONO_EVENTLOG_TYPE=local:$RUN/eventlog
mkdir -p "$RUN/eventlog" "$RUN/Maildir/new" "$RUN/Maildir/cur" "$RUN/Maildir/tmp"

mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb < src/schema.sql
mariadb -e "CREATE USER IF NOT EXISTS 'zensvc'@'localhost' IDENTIFIED BY 'zensvc';
            GRANT ALL ON STARTRAK.* TO 'zensvc'@'localhost';"

chown -R nobody:nogroup "$RUN/Maildir"
echo "esa:{PLAIN}esa" > "$RUN/dovecot.passwd"
sed "s|@RUN@|$RUN|g" stubs/dovecot.conf > "$RUN/dovecot.conf"
dovecot -c "$RUN/dovecot.conf" stop 2>/dev/null && sleep 1 || true
dovecot -c "$RUN/dovecot.conf" 2>>"$RUN/dovecot.log"

[ -f "$RUN/tickets.json" ] || echo "[]" > "$RUN/tickets.json"
dotnet build stubs/ZendeskStandIn -nologo -v q
pkill -f ZendeskStandIn.exe && sleep 1 || true
mono stubs/ZendeskStandIn/bin/Debug/net48/ZendeskStandIn.exe http://127.0.0.1:8089/api/v2/ "$RUN/tickets.json" > "$RUN/zendesk.log" 2>&1 &

case "${1:-}" in
    test)
        dotnet test tests/ZenSVC.Tests
        ;;
    start)
        dotnet build src/WindowsZenSVC -nologo -v q
        exec mono-service --debug -l:"$RUN/ZenSVC.lock" -d:src/WindowsZenSVC/bin/Debug/net48 ZenSVC.exe
        ;;
esac
