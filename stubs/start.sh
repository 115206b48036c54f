#!/usr/bin/env bash
# Starts what the tests and the example talk to: mosquitto and rabbitmq-server (Debian's, real) and
# the stand-ins of this folder, each in the background with its log in stubs/logs.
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
    # The broker runs as its own user, so its pid file goes where that user may write.
    export RABBITMQ_PID_FILE="$(mktemp -u -t rabbitmq.XXXXXX.pid)"
    rabbitmq-server -detached >"$logs/rabbitmq.log" 2>&1 </dev/null
    rabbitmqctl wait --timeout 120 "$RABBITMQ_PID_FILE" >/dev/null
fi
# The SDK's default rabbit credentials.
rabbitmqctl add_user admin public >/dev/null 2>&1 || true
rabbitmqctl set_permissions -p / admin ".*" ".*" ".*" >/dev/null

# Builds and starts a stand-in of this folder unless its port already answers, then waits for it.
start_stand_in() {
    if ! listening "$2"; then
        dotnet build "$stubs/$1" -c Release -o "$stubs/$1/bin/run" >"$logs/$1.build.log" 2>&1 \
            || { cat "$logs/$1.build.log" >&2; exit 1; }
        nohup dotnet "$stubs/$1/bin/run/$1.dll" >"$logs/$1.log" 2>&1 </dev/null &
        for _ in $(seq 60); do listening "$2" && break; sleep 1; done
    fi
}
start_stand_in Platform 8010
start_stand_in SqlServer 1433

for port in 1883 5672 8010 1433; do
    listening "$port" || { echo "nothing listens on $port" >&2; exit 1; }
done
echo "stubs: all started"
