#!/usr/bin/env bash
# Builds the part, deploys the example site outside the source tree and serves it with nginx in front of
# fastcgi-mono-server4, both on 127.0.0.1:  ./start.sh [PORT]  (8080 when not given); stop it with
# Ctrl-C or ./start.sh stop. VALVIRIO_SITE names the folder the site is deployed to.
set -e
root=$(cd "$(dirname "$0")" && pwd)
site=${VALVIRIO_SITE:-/tmp/valvirio-example}
run=$site.run
if [ "$1" = stop ]; then
    kill $(cat "$run"/*.pid 2>/dev/null) 2>/dev/null || true
    exit 0
fi
port=${1:-8080}
fastcgi=$((port + 1))
dotnet build "$root/src/WelsaNor.csproj" -nologo -v q
"$root/deploy.sh" "$root/example" "$site" "$root/src/bin/Debug/net48"
rm -rf "$run" && mkdir -p "$run"
cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fastcgi;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" &
trap './start.sh stop; exit 0' INT TERM
cd "$root"
echo "ValviRioRollup example: http://127.0.0.1:$port/default.aspx  (Ctrl-C or ./start.sh stop to end)"
wait
