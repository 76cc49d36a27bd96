#!/usr/bin/env bash
# ./run.sh test   builds the solution and runs the tests.
# ./run.sh start  starts the service with the Elasticsearch stand-in and a new database made from
#                 Core.Db/TrackerContext.sql; Ctrl+C stops both.
# Both install (as root) and start RabbitMQ when it is missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v rabbitmq-server >/dev/null || ! command -v sqlite3 >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server sqlite3 >/dev/null
fi
rabbitmqctl -q status >/dev/null 2>&1 || rabbitmq-server -detached
for i in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 2; done
case "${1:-}" in
  test)
    dotnet test tests ;;
  start)
    rabbitmq-plugins -q enable rabbitmq_management
    dotnet build -v q MassUpdateByQueryService && dotnet build -v q stubs/Elasticsearch
    rm -f tracker.db* && sqlite3 tracker.db < Core.Db/TrackerContext.sql >/dev/null
    dotnet run --no-build --project stubs/Elasticsearch &
    trap "kill $!" EXIT
    dotnet run --no-build --project MassUpdateByQueryService ;;
  *)
    echo "usage: ./run.sh test|start" >&2; exit 2 ;;
esac
