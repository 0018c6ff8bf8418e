#!/bin/bash
# Builds the web service, starts MariaDB with the poll database, the SQL Server stand-in and the host,
# leaving the service at http://127.0.0.1:8080/PollService.asmx.
set -e
cd "$(dirname "$0")"
dotnet build src -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
/etc/init.d/mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS poll;
  CREATE USER IF NOT EXISTS poll@localhost IDENTIFIED BY 'poll';
  CREATE USER IF NOT EXISTS poll@'127.0.0.1' IDENTIFIED BY 'poll';
  GRANT ALL ON poll.* TO poll@localhost, poll@'127.0.0.1';"
mysql poll < db/Poll.sql
pkill -f 'fastcgi-mono-server4|SqlServer.dll' || true
[ -f /tmp/pollservice-nginx.pid ] && nginx -p "$PWD" -c nginx.conf -s stop 2>/dev/null && sleep 1 || true
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll >/tmp/pollservice-sqlserver.log 2>&1 &
(cd src && exec nohup fastcgi-mono-server4 --applications=/:. --socket=tcp:127.0.0.1:9000 >/tmp/pollservice-fastcgi.log 2>&1 &)
nginx -p "$PWD" -c nginx.conf
for i in $(seq 60); do
  (: </dev/tcp/127.0.0.1/1433) 2>/dev/null && curl -sf -o /dev/null "http://127.0.0.1:8080/PollService.asmx?WSDL" && exit 0
  sleep 1
done
echo "the service did not answer; see /tmp/pollservice-*.log" >&2; exit 1
