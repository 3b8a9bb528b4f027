#!/usr/bin/env bash
# Starts the stand-ins the tests reach, all on 127.0.0.1 (idempotent; a second run replaces them):
# key and certificate material in stubs/.generated (ignored), the local CA trusted by the system and
# Mono, the gateway host names mapped to 127.0.0.1, stubs/Gateways, redis-server and vsftpd; and
# builds the face engine stand-in.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
state="$stubs/.generated"
mkdir -p "$state"
cd "$state"

hosts="api.mch.weixin.qq.com vsp.allinpay.com cloud.xc-fintech.com gateway.test.95516.com open.10ss.net"

# Local CA and the server certificate for the gateway host names.
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Security stand-in CA" -keyout ca.pem -out ca.crt 2>/dev/null
fi
if [ ! -f server.crt ]; then
  san="DNS:localhost,IP:127.0.0.1"
  for h in $hosts; do san="$san,DNS:$h"; done
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.mch.weixin.qq.com" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.pem -CAcreateserial -days 825 -extfile server.ext -out server.crt 2>/dev/null
fi
# Key and certificate material of the payment stand-ins and of the tests that call them:
# WeChat Pay merchant client certificate (PKCS#12, password = mch_id); Allinpay app and gateway
# RSA keys (base64 PKCS#8 / X.509 SubjectPublicKeyInfo); UnionPay root, middle and signing
# certificates, and the merchant's signing certificate (PKCS#12, password 000000).
rsa_pair() {  # $1 name: $1.pem, $1.key (base64 PKCS#8 DER), $1.pub (base64 SubjectPublicKeyInfo DER)
  [ -f "$1.key" ] && return
  openssl genrsa -out "$1.pem" 2048 2>/dev/null
  openssl pkcs8 -topk8 -nocrypt -in "$1.pem" -outform DER | base64 -w0 > "$1.key"
  openssl rsa -in "$1.pem" -pubout -outform DER 2>/dev/null | base64 -w0 > "$1.pub"
}
issue() {  # $1 name, $2 subject, $3 issuer name, $4 extensions: $1.pem (key), $1.crt
  [ -f "$1.crt" ] && return
  openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$1.pem" -out "$1.csr" 2>/dev/null
  printf '%s\n' "$4" > "$1.ext"
  openssl x509 -req -in "$1.csr" -CA "$3.crt" -CAkey "$3.pem" -CAcreateserial -days 825 -extfile "$1.ext" -out "$1.crt" 2>/dev/null
}
issue wechat-1900000109 "/CN=1900000109" ca "extendedKeyUsage=clientAuth"
[ -f wechat-1900000109.p12 ] || openssl pkcs12 -export -in wechat-1900000109.crt -inkey wechat-1900000109.pem -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:1900000109 -out wechat-1900000109.p12
rsa_pair allinpay-app
rsa_pair allinpay-gateway
if [ ! -f unionpay-root.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=UnionPay stand-in root" -keyout unionpay-root.pem -out unionpay-root.crt 2>/dev/null
fi
issue unionpay-middle "/CN=UnionPay stand-in middle" unionpay-root "basicConstraints=critical,CA:TRUE"
issue unionpay-sign "/CN=UnionPay stand-in signing" unionpay-middle "keyUsage=digitalSignature"
issue unionpay-merchant "/CN=777290058110048" unionpay-root "keyUsage=digitalSignature"
[ -f unionpay-merchant.pfx ] || openssl pkcs12 -export -in unionpay-merchant.crt -inkey unionpay-merchant.pem -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:000000 -out unionpay-merchant.pfx

if ! cmp -s ca.crt /usr/local/share/ca-certificates/security-stand-in-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/security-stand-in-ca.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi
for h in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$h\b" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

# stubs/Gateways
[ -f gateways.pid ] && kill "$(cat gateways.pid)" 2>/dev/null || true
pkill -f "gateways/Gateways.dll" 2>/dev/null || true
rm -f gateways.pid
for _ in $(seq 1 50); do curl -s http://127.0.0.1:5080/alive >/dev/null 2>&1 || break; sleep 0.1; done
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
pkill -f "vsftpd .*stubs/.generated/vsftpd.conf" 2>/dev/null || true
sleep 0.2
vsftpd "$state/vsftpd.conf"

# The face engine stand-in, copied beside the test assembly by its project.
gcc -shared -fPIC -O2 -Wall -o "$state/libarcsoft_face_engine.so" "$stubs/FaceEngine/face_engine.c" -lm

echo "stand-ins started"
