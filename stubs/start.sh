#!/usr/bin/env bash
# Starts the HTTPS stand-in for Entra ID's token endpoint, Microsoft Graph and SharePoint's file download
# (stubs/server) on 127.0.0.1:443, makes Mono trust its CA and maps the five hosts to 127.0.0.1 in /etc/hosts.
# Run as root; running it again restarts the server. Env: SPSTUB_TENANT (default <repo>/stubs/tenant;
# a missing folder is filled from it), SPSTUB_STATE (default /tmp/spstub; holds ca.crt, server.pid, server.log).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export SPSTUB_TENANT="${SPSTUB_TENANT:-$here/tenant}" SPSTUB_STATE="${SPSTUB_STATE:-/tmp/spstub}"
mkdir -p "$SPSTUB_STATE"
# A tenant folder that does not exist yet starts as a copy of the sample.
[[ -d "$SPSTUB_TENANT" ]] || { mkdir -p "$(dirname "$SPSTUB_TENANT")"; cp -r "$here/tenant" "$SPSTUB_TENANT"; }
pidf="$SPSTUB_STATE/server.pid" ca="$SPSTUB_STATE/ca.crt" log="$SPSTUB_STATE/server.log"

out="$(dotnet build "$here/server" -c Release -nologo -v q 2>&1)" || { echo "$out"; exit 1; }

if [[ -f "$pidf" ]] && kill -0 "$(cat "$pidf")" 2>/dev/null; then
  kill "$(cat "$pidf")"
  for _ in $(seq 50); do kill -0 "$(cat "$pidf")" 2>/dev/null || break; sleep 0.2; done
fi
rm -f "$ca" "$pidf"
nohup dotnet "$here/server/bin/Release/net10.0/SpStubServer.dll" </dev/null >"$log" 2>&1 &
echo $! >"$pidf"

# Answering with a certificate from the new CA means the new server is up (not a leftover one).
for i in $(seq 60); do
  kill -0 "$(cat "$pidf")" 2>/dev/null || { echo "spstub: server exited:"; tail -20 "$log"; exit 1; }
  [[ -f "$ca" ]] && curl -s -o /dev/null --cacert "$ca" --resolve login.microsoftonline.com:443:127.0.0.1 \
    https://login.microsoftonline.com/common/discovery/instance && break
  [[ $i == 60 ]] && { echo "spstub: no answer after 30s:"; tail -20 "$log"; exit 1; }
  sleep 0.5
done

cert-sync --user "$ca" >/dev/null
for h in contoso.sharepoint.com contoso-admin.sharepoint.com contoso-my.sharepoint.com \
         login.microsoftonline.com graph.microsoft.com; do
  awk -v h="$h" '$1=="127.0.0.1"{for(i=2;i<=NF;i++) if($i==h) f=1} END{exit !f}' /etc/hosts \
    || echo "127.0.0.1 $h" >>/etc/hosts
done
echo "spstub: up on 127.0.0.1:443 (pid $(cat "$pidf")), tenant $SPSTUB_TENANT, CA $ca, log $log"
