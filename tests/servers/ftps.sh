#!/bin/bash
# Local FTPS server for the tests: Debian's vsftpd with explicit TLS (AUTH TLS), on 127.0.0.1 only.
#   ftps.sh start  -> starts vsftpd on a free loopback port in a new temp folder and prints KEY=VALUE lines:
#       DIR (pass it to stop), PORT, USER, PASSWORD, ROOT (the folder served as "/"),
#       CONFIG_HOME (set XDG_CONFIG_HOME to it for the mono process: it trusts the server's self-signed certificate)
#   ftps.sh stop DIR -> stops that server, removes its login and its folder.
# The framework's FTPS client (FtpWebRequest under mono) ends the TLS data channel without close_notify, which vsftpd 3
# refuses by default (426); strict_ssl_read_eof=NO accepts such uploads, as the vsftpd manual allows for these clients.
# Needs (installed by .ci/run): vsftpd, openssl, mono's cert-sync; runs as root (vsftpd logs in a local account).
set -e
case "$1" in
start)
  dir=$(mktemp -d /tmp/ftps.XXXXXX); chmod 755 "$dir"; mkdir -p "$dir/root" "$dir/empty"
  port=$(python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])')
  user=dxftps$RANDOM; pass=$(openssl rand -hex 12)
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  XDG_CONFIG_HOME="$dir/config" cert-sync --quiet --user "$dir/cert.pem" >/dev/null
  useradd -M -d "$dir/root" -s /bin/sh "$user"; echo "$user:$pass" | chpasswd; echo "$user" > "$dir/user"
  chown "$user" "$dir/root"
  cat > "$dir/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$port
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=YES
allow_writeable_chroot=YES
local_root=$dir/root
secure_chroot_dir=$dir/empty
pam_service_name=vsftpd
seccomp_sandbox=NO
ssl_enable=YES
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
strict_ssl_read_eof=NO
rsa_cert_file=$dir/cert.pem
rsa_private_key_file=$dir/key.pem
xferlog_enable=YES
vsftpd_log_file=$dir/vsftpd.log
log_ftp_protocol=YES
CONF
  setsid /usr/sbin/vsftpd "$dir/vsftpd.conf" >"$dir/stdout.log" 2>&1 < /dev/null & echo $! > "$dir/pid"
  for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
  printf 'DIR=%s\nPORT=%s\nUSER=%s\nPASSWORD=%s\nROOT=%s\nCONFIG_HOME=%s\n' "$dir" "$port" "$user" "$pass" "$dir/root" "$dir/config" ;;
stop)
  dir=$2; [ -f "$dir/pid" ] || exit 0
  kill -- -"$(cat "$dir/pid")" 2>/dev/null || true
  userdel "$(cat "$dir/user")" 2>/dev/null || true
  rm -rf "$dir" ;;
*) echo "usage: $0 start | stop DIR" >&2; exit 2 ;;
esac
