#!/usr/bin/env bash
# Starts the example web app in Mono's ASP.NET (fastcgi-mono-server4) behind nginx, both on
# 127.0.0.1: http://127.0.0.1:${WEBAPP_PORT:-8480}/. Ctrl-C (or SIGTERM) stops both.
# Settings: PDADMIN_SEC_MASTER_PASSWORD (needed), WEBAPP_PORT, WEBAPP_FCGI_PORT,
# WEBAPP_MODULE (AccessManagerAuthenticator or AccessManagerAuthenticatorLite),
# WEBAPP_AUTH_MODE (None or Windows), WEBAPP_SETTINGS (key=value;... for <amnet>).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
port=${WEBAPP_PORT:-8480}
fcgi=${WEBAPP_FCGI_PORT:-9480}
deploy=/tmp/amnet-webapp-$port
: "${PDADMIN_SEC_MASTER_PASSWORD:?set PDADMIN_SEC_MASTER_PASSWORD}"

make -s -C "$top/stubs/pdadminapi"
make -s -C "$top/stubs/secur32"
dotnet build -nologo -v q "$here/setup/WebAppSetup.csproj" >/dev/null
rm -rf "$deploy"
mkdir -p "$deploy/bin"
cp -r "$here"/*.aspx "$here"/*.asmx "$here/App_Code" "$here/Web.config" "$deploy/"
cp "$here"/setup/bin/Debug/net48/*.dll "$here"/setup/bin/Debug/net48/WebAppSetup.exe "$deploy/bin/"
export LD_LIBRARY_PATH="$top/stubs/pdadminapi:$top/stubs/secur32"
export PDADMIN_STORE="$deploy/policy.db"
mono "$deploy/bin/WebAppSetup.exe" "$deploy" "$port"

cat > "$deploy/nginx.conf" <<CONF
daemon off;
pid $deploy/nginx.pid;
error_log $deploy/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $deploy/nginx-body;
  server {
    listen 127.0.0.1:$port;
    root $deploy;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
CONF
fastcgi-mono-server4 --applications=/:"$deploy" --socket=tcp:127.0.0.1:$fcgi > "$deploy/fastcgi.log" 2>&1 &
server=$!
nginx -c "$deploy/nginx.conf" &
proxy=$!
trap 'kill $server $proxy 2>/dev/null; wait' EXIT INT TERM
echo "Serving http://127.0.0.1:$port/ (Ctrl-C stops)"
wait
