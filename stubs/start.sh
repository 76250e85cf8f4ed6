# Starts the stand-ins and exports the environment that the programs need. Source it: . stubs/start.sh
# - Windows sign-in: a real MIT Kerberos KDC from Debian's packages (krb5-kdc, krb5-admin-server) with realm
#   ADMINTOOL.LOCAL, the user admintool with a keytab and the MSSQLSvc/... principals, all in $ADMINTOOL_RUN.
# - SQL Server / MSDE: stubs/tds_server.py on 127.0.0.1:$TDS_PORT, named instances $TDS_INSTANCES.
# - Windows services: stubs/ServiceController.cs lists $ADMINTOOL_SERVICES as Running.
export ADMINTOOL_RUN=${ADMINTOOL_RUN:-/tmp/admintool} TDS_PORT=${TDS_PORT:-1433} TDS_INSTANCES=${TDS_INSTANCES:-AOS} TDS_LOGINS=${TDS_LOGINS:-sa:sa}
export ADMINTOOL_SERVICES="MSSQLSERVER;$(echo "$TDS_INSTANCES" | sed 's/[^;]\+/MSSQL$&/g')" MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$ADMINTOOL_RUN/eventlog
export KRB5_CONFIG=$ADMINTOOL_RUN/krb5.conf KRB5_KDC_PROFILE=$ADMINTOOL_RUN/kdc.conf KRB5CCNAME=FILE:$ADMINTOOL_RUN/ccache KRB5_CLIENT_KTNAME=FILE:$ADMINTOOL_RUN/user.keytab
for pid in "$ADMINTOOL_RUN"/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; done
rm -rf "$ADMINTOOL_RUN" && mkdir -p "$ADMINTOOL_RUN"
printf '[libdefaults]\ndefault_realm = ADMINTOOL.LOCAL\ndns_lookup_kdc = false\nrdns = false\ndns_canonicalize_hostname = false\n[realms]\nADMINTOOL.LOCAL = {\nkdc = 127.0.0.1:61088\n}\n' > "$KRB5_CONFIG"
printf '[kdcdefaults]\nkdc_listen = 127.0.0.1:61088\nkdc_tcp_listen = 127.0.0.1:61088\n[realms]\nADMINTOOL.LOCAL = {\ndatabase_name = %s/principal\nkey_stash_file = %s/stash\n}\n' "$ADMINTOOL_RUN" "$ADMINTOOL_RUN" > "$KRB5_KDC_PROFILE"
kdb5_util create -s -r ADMINTOOL.LOCAL -P admintool >/dev/null
for principal in admintool MSSQLSvc/localhost MSSQLSvc/localhost:$TDS_PORT $(echo "$TDS_INSTANCES" | tr 'A-Z;' 'a-z ' | sed 's/[^ ]\+/MSSQLSvc\/localhost:&/g'); do
	kadmin.local -q "addprinc -pw admintool $principal" >/dev/null 2>&1
done
kadmin.local -q "ktadd -k $ADMINTOOL_RUN/user.keytab -norandkey admintool" >/dev/null
krb5kdc -P "$ADMINTOOL_RUN/kdc.pid"
python3 "$(dirname "${BASH_SOURCE[0]}")/tds_server.py" > "$ADMINTOOL_RUN/tds.log" 2>&1 & echo $! > "$ADMINTOOL_RUN/tds.pid"
sleep 1
