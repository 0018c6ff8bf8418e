#!/bin/bash
# Builds the web service and starts its host, leaving it at http://127.0.0.1:8080/PollService.asmx.
set -e
cd "$(dirname "$0")"
dotnet build src -v q -nologo
pkill -f fastcgi-mono-server4 || true
[ -f /tmp/pollservice-nginx.pid ] && nginx -p "$PWD" -c nginx.conf -s stop 2>/dev/null && sleep 1 || true
(cd src && exec fastcgi-mono-server4 --applications=/:. --socket=tcp:127.0.0.1:9000 >/tmp/pollservice-fastcgi.log 2>&1 &)
nginx -p "$PWD" -c nginx.conf
for i in $(seq 60); do
  curl -sf -o /dev/null "http://127.0.0.1:8080/PollService.asmx?WSDL" && exit 0
  sleep 1
done
echo "the service did not answer; see /tmp/pollservice-*.log" >&2; exit 1
