#!/usr/bin/env bash
# Starts the event publisher with its stand-ins (see README.md): kcat runs librdkafka's mock
# cluster as the Kafka broker and prints what reaches AnomalyDetection.AccessEvents; netcat serves
# the telegram file given (else stubs/events.txt) as the event stream; a settings store copied from
# stubs/spc.ini names both. Ctrl+C ends the program, then the broker and netcat.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
events=${1:-$here/events.txt}
work=$(mktemp -d)

kcat -b localhost:1 -X test.mock.num.brokers=1 -d mock -C -u -t AnomalyDetection.AccessEvents 2>"$work/kcat.log" &
kcat_pid=$!
nc -lvn 127.0.0.1 0 <"$events" 2>"$work/nc.log" &
nc_pid=$!
trap 'kill $kcat_pid $nc_pid 2>/dev/null; rm -rf "$work"' EXIT

until grep -q 'bootstrap.servers=' "$work/kcat.log" && grep -q 'Listening on' "$work/nc.log"; do sleep 0.2; done
kafka=$(grep -o 'bootstrap.servers=[0-9.:]*' "$work/kcat.log" | head -n 1 | cut -d= -f2)
master=127.0.0.1:$(grep -o 'Listening on [0-9.]* [0-9]*' "$work/nc.log" | cut -d' ' -f4)

sed -e "s/^PS_MASTER=.*/PS_MASTER=$master/" -e "s/^KafkaBootstrapServers=.*/KafkaBootstrapServers=$kafka/" \
    "$here/spc.ini" >"$work/spc.ini"
export SPC_FILE=$work/spc.ini
# The log number file goes to the application data folder, which .NET gives only where it exists.
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"

dotnet run --project "$here/../src"
