#!/usr/bin/env bash
# Builds and serves the web application on http://127.0.0.1:$PORT (default 8080).
# Everything it writes lives in $RUN_DIR (default ./run): the SQLite database, the registry folder,
# the install folder (a copy of the web root with its Web.config, Scheduler/, TempBulkFiles/, Tokens/),
# the stand-ins' stores and the nginx files. SKIP_BUILD=1 serves what was built last.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN_DIR=$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1000))}
INSTALL=$RUN_DIR/install
WEB=$ROOT/Migrator3/src

[ "${SKIP_BUILD:-}" = 1 ] || dotnet build "$ROOT/Migrator.sln" -nologo -v q

export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$RUN_DIR/registry
export MIGRATOR_TASKS_DIR=$RUN_DIR/tasks
export EXCHANGE_STORE_ROOT=$RUN_DIR/exchange
export GOOGLE_STUB_ROOT=$RUN_DIR/google
export PATH=$ROOT/stubs/TaskScheduler:$PATH
DB=$RUN_DIR/migrator.db

if [ ! -f "$DB" ]; then
    /usr/bin/python3 -c 'import sqlite3, sys
db = sqlite3.connect(sys.argv[1])
for f in sys.argv[2:]:
    db.executescript(open(f).read())
db.commit()' "$DB" "$WEB/App_Data/schema.sql" "$WEB/App_Data/seed.sql"
fi

# Install folder: the web root as it is served, and what the code reads beside it.
mkdir -p "$INSTALL/Scheduler" "$INSTALL/TempBulkFiles" "$INSTALL/Tokens" "$MIGRATOR_TASKS_DIR" "$EXCHANGE_STORE_ROOT" "$GOOGLE_STUB_ROOT"
cp -r "$WEB/bin" "$WEB/Views" "$WEB/Content" "$WEB/Global.asax" "$INSTALL/"
sed "s|Data Source=migrator.db|Data Source=$DB|" "$WEB/Web.config" > "$INSTALL/Web.config"
SCHED=$ROOT/MailboxMigrationScheduler/src/bin
[ ! -d "$SCHED" ] || cp -r "$SCHED/." "$INSTALL/Scheduler/"

# Registry values the code reads (HKLM\SOFTWARE\MailboxMigration).
KEY=$MONO_REGISTRY_PATH/LocalMachine/software/mailboxmigration
mkdir -p "$KEY"
[ -f "$KEY/values.xml" ] || cat > "$KEY/values.xml" <<XML
<values>
<value name="InstallPath" type="string">$INSTALL/</value>
<value name="AppURL" type="string">http://127.0.0.1:$PORT</value>
</values>
XML

mkdir -p "$RUN_DIR/nginx"
cat > "$RUN_DIR/nginx/nginx.conf" <<CONF
daemon off;
pid $RUN_DIR/nginx/nginx.pid;
error_log $RUN_DIR/nginx/error.log;
events {}
http {
    access_log $RUN_DIR/nginx/access.log;
    client_body_temp_path $RUN_DIR/nginx/body;
    fastcgi_temp_path $RUN_DIR/nginx/fastcgi;
    proxy_temp_path $RUN_DIR/nginx/proxy;
    uwsgi_temp_path $RUN_DIR/nginx/uwsgi;
    scgi_temp_path $RUN_DIR/nginx/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$PORT;
        root $INSTALL;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$INSTALL" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN_DIR/fastcgi.log" 2>&1 &
FCGI=$!
nginx -c "$RUN_DIR/nginx/nginx.conf" &
NGINX=$!
trap 'kill $NGINX $FCGI 2>/dev/null' EXIT INT TERM
for _ in $(seq 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:$PORT/Home/Login"; then
        echo "Serving http://127.0.0.1:$PORT/Home/Login (admin / Admin2026)"
        break
    fi
    sleep 1
done
wait $FCGI
