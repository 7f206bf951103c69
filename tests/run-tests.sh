#!/usr/bin/env bash
# The test command: builds, starts RabbitMQ (unless it runs already) and the integration API stand-in,
# runs the tests, then stops what it started, by process id.
set -u
cd "$(dirname "$0")/.."

dotnet build || exit 1

started=()
stop() {
    for pid in "${started[@]}"; do
        kill -- "$pid" 2>/dev/null
        while kill -0 -- "$pid" 2>/dev/null; do sleep 0.5; done
    done
}
trap stop EXIT

pidof epmd >/dev/null || epmdWasDown=1  # rabbitmqctl starts Erlang's port mapper when it is down
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
    for _ in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
    rabbitmqctl -q await_startup || exit 1
    started+=("$(rabbitmqctl -q eval 'list_to_integer(os:getpid()).')")
    [ -n "${epmdWasDown:-}" ] && started+=("$(pidof epmd)")
fi

setsid dotnet run --no-build --project stubs/IntegrationApi --urls http://localhost:5000 >/dev/null &
started=("-$!" "${started[@]}")
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/5000) 2>/dev/null && break; sleep 1; done

dotnet test --no-build
