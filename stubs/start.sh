#!/usr/bin/env bash
# Starts the stand-ins the tests reach, all on 127.0.0.1 (idempotent; a second run replaces them):
# key and certificate material in stubs/.generated (ignored), the local CA trusted by the system and
# Mono, the gateway host names mapped to 127.0.0.1, stubs/Gateways, redis-server and vsftpd.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
state="$stubs/.generated"
mkdir -p "$state"
cd "$state"

hosts="api.mch.weixin.qq.com vsp.allinpay.com cloud.xc-fintech.com gateway.test.95516.com open.10ss.net"

# Local CA and the server certificate for the gateway host names.
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Security stand-in CA" -keyout ca.key -out ca.crt 2>/dev/null
fi
if [ ! -f server.crt ]; then
  san="DNS:localhost,IP:127.0.0.1"
  for h in $hosts; do san="$san,DNS:$h"; done
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.mch.weixin.qq.com" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.crt 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/security-stand-in-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/security-stand-in-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
for h in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$h\b" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

# stubs/Gateways
if [ -f gateways.pid ]; then
  kill "$(cat gateways.pid)" 2>/dev/null || true
  rm -f gateways.pid
fi
dotnet build "$stubs/Gateways/Gateways.csproj" -c Release -o "$state/gateways" -v q -nologo >gateways-build.log 2>&1 || { cat gateways-build.log; exit 1; }
nohup dotnet "$state/gateways/Gateways.dll" "$stubs/Gateways/data.json" "$state" >gateways.log 2>&1 &
echo $! > gateways.pid
for _ in $(seq 1 100); do
  curl -sf http://127.0.0.1:5080/alive >/dev/null 2>&1 && break
  sleep 0.2
done
curl -sf http://127.0.0.1:5080/alive >/dev/null || { cat gateways.log; echo "Gateways did not start"; exit 1; }

# redis-server on 127.0.0.1:6379
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save "" --appendonly no --dir "$state" --logfile "$state/redis.log"
  for _ in $(seq 1 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi

# vsftpd on 127.0.0.1:21, anonymous read of stubs/.generated/ftp
mkdir -p "$state/ftp" /var/run/vsftpd/empty
cat > vsftpd.conf <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
anonymous_enable=YES
no_anon_password=YES
anon_root=$state/ftp
local_enable=NO
write_enable=NO
seccomp_sandbox=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40000
pasv_max_port=40100
secure_chroot_dir=/var/run/vsftpd/empty
background=YES
CONF
pkill -f "vsftpd $state/vsftpd.conf" 2>/dev/null || true
sleep 0.2
vsftpd "$state/vsftpd.conf"

echo "stand-ins started"
