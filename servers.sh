#!/usr/bin/env bash
# Starts or stops the real servers that tries and tests use, on loopback:
#   dovecot (IMAP, users from $RUN_DIR/servers/users, "address:{PLAIN}password" a line) on $IMAP_PORT (default 10143)
#   an SMTP sink (python3 aiosmtpd) on $SMTP_PORT (default 2525), keeping each message in $RUN_DIR/servers/smtp (a Maildir)
#   when $OAUTH_PORT is set: the OAuthProvider stand-in on that port, and dovecot takes XOAUTH2 through its introspection
# Usage: ./servers.sh start | stop | adduser ADDRESS PASSWORD
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN_DIR=$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)
DIR=$RUN_DIR/servers
IMAP_PORT=${IMAP_PORT:-10143}
SMTP_PORT=${SMTP_PORT:-2525}

case "${1:-}" in
start)
    mkdir -p "$DIR/run" "$DIR/state" "$DIR/mail"
    touch "$DIR/users"
    chown -R mail:mail "$DIR/mail"
    chmod 755 "$RUN_DIR" "$DIR"
    MECHS="plain login" OAUTH_PASSDB=
    if [ -n "${OAUTH_PORT:-}" ]; then
        MECHS="plain login xoauth2 oauthbearer"
        OAUTH_PASSDB="passdb {
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = $DIR/dovecot-oauth2.conf.ext
}"
        printf '%s\n' "introspection_mode = post" "introspection_url = http://127.0.0.1:$OAUTH_PORT/introspect" \
            "username_attribute = username" "active_attribute = active" "active_value = true" > "$DIR/dovecot-oauth2.conf.ext"
        mono "$ROOT/stubs/OAuthProvider/bin/OAuthProvider.exe" "$OAUTH_PORT" > "$DIR/oauth.log" 2>&1 &
        echo $! > "$DIR/oauth.pid"
    fi
    cat > "$DIR/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $DIR/run
state_dir = $DIR/state
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_failure_delay = 0
auth_mechanisms = $MECHS
mail_location = maildir:$DIR/mail/%u/Maildir
mail_uid = mail
mail_gid = mail
first_valid_uid = 8
first_valid_gid = 8
passdb {
  driver = passwd-file
  mechanisms = plain login
  args = scheme=PLAIN username_format=%u $DIR/users
}
$OAUTH_PASSDB
userdb {
  driver = static
  args = uid=mail gid=mail home=$DIR/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
namespace inbox {
  inbox = yes
  separator = /
}
CONF
    dovecot -F -c "$DIR/dovecot.conf" > /dev/null 2>&1 &
    echo $! > "$DIR/dovecot.pid"
    /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Mailbox "$DIR/smtp" > "$DIR/smtp.log" 2>&1 &
    echo $! > "$DIR/smtp.pid"
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$IMAP_PORT && exec 4<>/dev/tcp/127.0.0.1/$SMTP_PORT \
            && exec 5<>/dev/tcp/127.0.0.1/${OAUTH_PORT:-$SMTP_PORT}) 2>/dev/null && break
        sleep 0.2
    done
    echo "IMAP on 127.0.0.1:$IMAP_PORT, SMTP on 127.0.0.1:$SMTP_PORT"
    ;;
stop)
    for p in dovecot smtp oauth; do
        [ ! -f "$DIR/$p.pid" ] || kill "$(cat "$DIR/$p.pid")" 2>/dev/null || true
        rm -f "$DIR/$p.pid"
    done
    ;;
adduser)
    echo "$2:{PLAIN}$3" >> "$DIR/users"
    # dovecot rereads the users file at most once a second: from the next second on the user can log in
    sleep "$(date +%N | awk '{ printf "%.3f", 1.005 - $1 / 1000000000 }')"
    ;;
*)
    echo "usage: $0 start | stop | adduser ADDRESS PASSWORD" >&2
    exit 1
    ;;
esac
