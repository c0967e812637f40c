#!/usr/bin/env bash
# Installs, configures and starts RabbitMQ on this machine as the worker expects it: TLS on
# localhost:5671 with a certificate that this machine trusts, the management plugin, the user,
# the virtual hosts /acme and /adsync and the durable queue adauth in each. Safe to run again.
set -euo pipefail
user=adsync password=adsync-secret tls=/etc/rabbitmq/tls
if ! command -v rabbitmq-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server openssl curl ca-certificates
fi
if [ ! -f $tls/server.pem ]; then
  mkdir -p $tls
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AD sync test CA" -keyout $tls/ca.key -out $tls/ca.pem
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout $tls/server.key -out $tls/server.csr
  openssl x509 -req -in $tls/server.csr -CA $tls/ca.pem -CAkey $tls/ca.key -CAcreateserial -days 3650 \
    -extfile <(echo "subjectAltName=DNS:localhost") -out $tls/server.pem
  chown -R rabbitmq: $tls
fi
cp $tls/ca.pem /usr/local/share/ca-certificates/adsync-test-ca.crt
update-ca-certificates >/dev/null
cat > /etc/rabbitmq/rabbitmq.conf <<CONF
listeners.ssl.default = 5671
ssl_options.cacertfile = $tls/ca.pem
ssl_options.certfile = $tls/server.pem
ssl_options.keyfile = $tls/server.key
CONF
rabbitmq-plugins enable --offline rabbitmq_management >/dev/null
rabbitmqctl -q status >/dev/null 2>&1 || service rabbitmq-server start
rabbitmqctl -q await_startup
rabbitmqctl -q add_user $user $password 2>/dev/null || rabbitmqctl -q change_password $user $password
rabbitmqctl -q set_user_tags $user administrator
for vhost in /acme /adsync; do
  rabbitmqctl -q add_vhost $vhost 2>/dev/null || true
  rabbitmqctl -q set_permissions -p $vhost $user ".*" ".*" ".*"
  curl -sf -u $user:$password -X PUT -H "content-type: application/json" -d '{"durable":true}' \
    "http://localhost:15672/api/queues/%2F${vhost#/}/adauth"
done
echo "RabbitMQ is ready on localhost:5671 (TLS), user $user"
