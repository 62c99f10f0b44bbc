#!/usr/bin/env bash
# Stand-in for the SQL Server machine: builds stubs/SqlServer (a TDS server over SQLite) and starts it on a fresh
# database made from sql/Licensing.sql, gives Mono a fresh registry that names it, runs COMMAND… and stops it.
# Usage: stubs/sqlserver.sh COMMAND…   (SQLSERVER_PORT sets the port, 14330 by default)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${SQLSERVER_PORT:-14330}"
dotnet build -nologo -v q "$root/stubs/SqlServer" -o "$root/stubs/SqlServer/bin/stand-in"

export MONO_REGISTRY_PATH="$(mktemp -d)"
client="$MONO_REGISTRY_PATH/LocalMachine/software/torvodor electronics/velocity/client"
mkdir -p "$client" "$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services"
cat > "$client/values.xml" <<XML
<values>
<value name="SQL Server" type="string">127.0.0.1,$port</value>
<value name="Database" type="string">Velocity</value>
</values>
XML
# gss-ntlmssp's credentials for the Integrated Security login, which the stand-in does not check
export NTLM_USER_FILE="$root/stubs/ntlm-user"

mono "$root/stubs/SqlServer/bin/stand-in/SqlServer.exe" "$port" "$root/sql/Licensing.sql" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$MONO_REGISTRY_PATH"' EXIT
for attempt in $(seq 100); do
    (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    kill -0 $server 2>/dev/null || { echo "the SQL Server stand-in did not start" >&2; exit 1; }
    sleep 0.1
done
"$@"
