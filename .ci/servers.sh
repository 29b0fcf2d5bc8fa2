# Sourced by .ci/run: starts on 127.0.0.1, on free ports, the servers the tests talk to, and exports
# their addresses: an IMAP and a POP3 server over TLS (Debian's dovecot, one test user with a Maildir) and a
# WebDAV server with Basic auth (Debian's apache2 with mod_dav_fs). servers_stop ends them.
# Needs root (the servers switch to their package users dovecot and www-data).

free_port() {
  python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'
}

servers_start() {
  SRV=$(mktemp -d /tmp/vellaza-servers.XXXXXX)
  chmod 755 "$SRV"
  local imap_port pop3_port dav_port
  imap_port=$(free_port)
  pop3_port=$(free_port)
  dav_port=$(free_port)

  # a self-signed certificate for 127.0.0.1; build.sh has the test run trust it (SSL_CERT_FILE)
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1 -addext basicConstraints=critical,CA:TRUE \
    -keyout "$SRV/key.pem" -out "$SRV/cert.pem" 2>/dev/null
  cat /etc/ssl/certs/ca-certificates.crt "$SRV/cert.pem" > "$SRV/ca-bundle.pem" 2>/dev/null || cp "$SRV/cert.pem" "$SRV/ca-bundle.pem"

  # IMAP: dovecot, user "scanner" with a Maildir in $SRV/mail
  mkdir -p "$SRV/mail/scanner/Maildir/new" "$SRV/mail/scanner/Maildir/cur" "$SRV/mail/scanner/Maildir/tmp" "$SRV/dovecot"
  chown -R dovecot:dovecot "$SRV/mail"
  echo "scanner:{PLAIN}Imap-Test-1::::::" > "$SRV/users"
  cat > "$SRV/dovecot.conf" <<EOF
base_dir = $SRV/dovecot
state_dir = $SRV/dovecot
log_path = $SRV/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = required
ssl_cert = <$SRV/cert.pem
ssl_key = <$SRV/key.pem
ssl_dh = </usr/share/dovecot/dh.pem
auth_mechanisms = plain login
disable_plaintext_auth = no
default_internal_user = dovecot
default_login_user = dovenull
first_valid_uid = 1
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN $SRV/users
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$SRV/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $imap_port
    ssl = yes
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 0
  }
  inet_listener pop3s {
    port = $pop3_port
    ssl = yes
  }
}
EOF
  dovecot -c "$SRV/dovecot.conf"

  # WebDAV: apache2, $SRV/dav served as /dav to user "archiv"
  mkdir -p "$SRV/dav" "$SRV/davlock"
  chown www-data:www-data "$SRV/dav" "$SRV/davlock"
  htpasswd -bc "$SRV/htpasswd" archiv Dav-Test-1 2>/dev/null
  local m=/usr/lib/apache2/modules
  cat > "$SRV/apache.conf" <<EOF
ServerRoot $SRV
ServerName 127.0.0.1
Listen 127.0.0.1:$dav_port
PidFile $SRV/apache.pid
ErrorLog $SRV/apache-error.log
User www-data
Group www-data
LoadModule mpm_prefork_module $m/mod_mpm_prefork.so
LoadModule authz_core_module $m/mod_authz_core.so
LoadModule authn_core_module $m/mod_authn_core.so
LoadModule authn_file_module $m/mod_authn_file.so
LoadModule auth_basic_module $m/mod_auth_basic.so
LoadModule authz_user_module $m/mod_authz_user.so
LoadModule alias_module $m/mod_alias.so
LoadModule dav_module $m/mod_dav.so
LoadModule dav_fs_module $m/mod_dav_fs.so
DavLockDB $SRV/davlock/DavLock
Alias /dav $SRV/dav
<Directory $SRV/dav>
  Dav On
  AuthType Basic
  AuthName "Vellaza test"
  AuthUserFile $SRV/htpasswd
  Require valid-user
</Directory>
EOF
  apache2 -f "$SRV/apache.conf" -k start

  export VELLAZA_TEST_IMAP="127.0.0.1:$imap_port" VELLAZA_TEST_IMAP_USER=scanner VELLAZA_TEST_IMAP_PASSWORD=Imap-Test-1
  export VELLAZA_TEST_POP3="127.0.0.1:$pop3_port"
  export VELLAZA_TEST_MAILDIR="$SRV/mail/scanner/Maildir"
  export VELLAZA_TEST_WEBDAV="http://127.0.0.1:$dav_port/dav" VELLAZA_TEST_WEBDAV_USER=archiv VELLAZA_TEST_WEBDAV_PASSWORD=Dav-Test-1
  export VELLAZA_TEST_SSL_CERT_FILE="$SRV/ca-bundle.pem"

  # wait until all three accept connections
  for _ in $(seq 50); do
    if python3 -c "import socket,sys; [socket.create_connection(('127.0.0.1', p), 1).close() for p in ($imap_port, $pop3_port, $dav_port)]" 2>/dev/null; then
      echo "servers: IMAP (TLS) $VELLAZA_TEST_IMAP, POP3 (TLS) $VELLAZA_TEST_POP3, WebDAV $VELLAZA_TEST_WEBDAV"
      return 0
    fi
    sleep 0.2
  done
  echo "servers did not start:"; cat "$SRV/dovecot.log" "$SRV/apache-error.log" 2>/dev/null
  return 1
}

servers_stop() {
  [ -n "${SRV:-}" ] || return 0
  local pids="" f
  for f in "$SRV/apache.pid" "$SRV/dovecot/master.pid"; do
    [ -f "$f" ] && pids="$pids $(cat "$f")"
  done
  for p in $pids; do kill "$p" 2>/dev/null || true; done
  for _ in $(seq 50); do
    local alive=""
    for p in $pids; do kill -0 "$p" 2>/dev/null && alive=1; done
    [ -z "$alive" ] && break
    sleep 0.1
  done
  rm -rf "$SRV"
}
