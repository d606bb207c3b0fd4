# Stand-in for the Windows domain's sign-in: a local Kerberos realm TEST on loopback, from Debian's packages,
# with the user 'tester' signed in (kinit) and the SQL Server service principal MSSQLSvc/localhost.
# Source it (. stubs/kerberos.sh) so that what runs after it sees KRB5_CONFIG and KRB5CCNAME.
command -v krb5kdc >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -qq -y krb5-kdc krb5-admin-server krb5-user; }
pkill -x krb5kdc; sleep 1
strKerberosFolder=$(mktemp -d)
export KRB5_CONFIG=$strKerberosFolder/krb5.conf KRB5_KDC_PROFILE=$strKerberosFolder/kdc.conf KRB5CCNAME=FILE:$strKerberosFolder/ccache
printf '[libdefaults]\ndefault_realm = TEST\nrdns = false\ndns_lookup_kdc = false\n[realms]\nTEST = {\nkdc = 127.0.0.1:8888\n}\n' > "$KRB5_CONFIG"
printf '[kdcdefaults]\nkdc_ports = 8888\nkdc_tcp_ports = 8888\n[realms]\nTEST = {\ndatabase_name = %s/principal\nkey_stash_file = %s/stash\n}\n' "$strKerberosFolder" "$strKerberosFolder" > "$KRB5_KDC_PROFILE"
kdb5_util create -s -r TEST -P Master#1 >/dev/null
kadmin.local -q "addprinc -pw Tester#1 tester" >/dev/null
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost" >/dev/null
krb5kdc -P "$strKerberosFolder/pid"
echo Tester#1 | kinit tester >/dev/null
