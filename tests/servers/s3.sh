#!/bin/bash
# Local S3 server for the tests: moto_server (the moto package of this machine's Python) over HTTPS with a self-signed
# certificate, on 127.0.0.1 only. Signatures (AWS Signature V4) are checked against an IAM user made at start-up, so
# a wrong secret key is refused (403 SignatureDoesNotMatch).
#   s3.sh start -> starts the server on a free loopback port in a new temp folder and prints KEY=VALUE lines:
#       DIR (for get and stop), PORT, ENDPOINT (https://127.0.0.1:PORT), BUCKET, ACCESS_KEY, SECRET_KEY,
#       CA_BUNDLE (the server's certificate: set AWS_CA_BUNDLE to it for the mono process, the AWS SDK's own setting
#       for a private CA)
#   s3.sh get DIR KEY FILE -> downloads object KEY of BUCKET to FILE (moto keeps its objects in memory)
#   s3.sh stop DIR -> stops that server and removes its folder.
# Needs: python3 with moto[server] and boto3 (on this machine kind), openssl.
set -e
client() { # python code using s3/iam clients of the running server
  python3 - "${@:2}" <<PY
import boto3, sys
def c(name, key="x", secret="x"): return boto3.client(name, endpoint_url="$ENDPOINT", region_name="us-east-1", verify="$dir/cert.pem", aws_access_key_id=key, aws_secret_access_key=secret)
$1
PY
}
case "$1" in
start)
  dir=$(mktemp -d /tmp/s3.XXXXXX)
  port=$(python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])')
  ENDPOINT=https://127.0.0.1:$port; echo "$ENDPOINT" > "$dir/endpoint"
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  # The first 4 requests (the set-up below) run unauthenticated, every later one is checked.
  INITIAL_NO_AUTH_ACTION_COUNT=4 setsid python3 -m moto.server -H 127.0.0.1 -p "$port" -c "$dir/cert.pem" -k "$dir/key.pem" \
    >"$dir/moto.log" 2>&1 < /dev/null & echo $! > "$dir/pid"
  for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
  client '
iam = c("iam"); iam.create_user(UserName="dalvidex")
iam.put_user_policy(UserName="dalvidex", PolicyName="all", PolicyDocument="{\"Version\":\"2012-10-17\",\"Statement\":[{\"Effect\":\"Allow\",\"Action\":\"*\",\"Resource\":\"*\"}]}")
k = iam.create_access_key(UserName="dalvidex")["AccessKey"]; c("s3").create_bucket(Bucket="backups")
open(sys.argv[1], "w").write("ACCESS_KEY=%s\nSECRET_KEY=%s\n" % (k["AccessKeyId"], k["SecretAccessKey"]))' "$dir/keys"
  printf 'DIR=%s\nPORT=%s\nENDPOINT=%s\nBUCKET=backups\n' "$dir" "$port" "$ENDPOINT"; cat "$dir/keys"; echo "CA_BUNDLE=$dir/cert.pem" ;;
get)
  dir=$2; . "$dir/keys"; ENDPOINT=$(cat "$dir/endpoint")
  client 'c("s3", sys.argv[1], sys.argv[2]).download_file("backups", sys.argv[3], sys.argv[4])' "$ACCESS_KEY" "$SECRET_KEY" "$3" "$4" ;;
stop)
  dir=$2; [ -f "$dir/pid" ] || exit 0
  kill -- -"$(cat "$dir/pid")" 2>/dev/null || true
  rm -rf "$dir" ;;
*) echo "usage: $0 start | get DIR KEY FILE | stop DIR" >&2; exit 2 ;;
esac
