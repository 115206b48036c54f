#!/usr/bin/env bash
# Starts what the tests and the example talk to: mosquitto and rabbitmq-server (Debian's, real).
# Running it again is harmless: what already listens is left alone.
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
logs="$stubs/logs"
mkdir -p "$logs"

listening() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

if ! command -v mosquitto >/dev/null || ! command -v rabbitmq-server >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mosquitto rabbitmq-server
fi

if ! listening 1883; then
    mosquitto -d -c "$stubs/mosquitto.conf"
fi

if ! listening 5672; then
    export RABBITMQ_PID_FILE="$logs/rabbitmq.pid"
    rabbitmq-server -detached >"$logs/rabbitmq.log" 2>&1 </dev/null
    rabbitmqctl wait "$RABBITMQ_PID_FILE" >/dev/null
fi
# The SDK's default rabbit credentials.
rabbitmqctl add_user admin public >/dev/null 2>&1 || true
rabbitmqctl set_permissions -p / admin ".*" ".*" ".*" >/dev/null

for port in 1883 5672; do
    listening "$port" || { echo "nothing listens on $port" >&2; exit 1; }
done
echo "stubs: all started"
