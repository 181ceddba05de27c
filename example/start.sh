#!/usr/bin/env bash
# Serves Default.aspx at http://127.0.0.1:8080/Default.aspx: builds the control into bin/, starts
# fastcgi-mono-server4 on 127.0.0.1:9000 and nginx on 127.0.0.1:8080 in front of it. Ctrl-C stops both.
set -e
cd "$(dirname "$0")"
dotnet build ../src -c Release -o bin
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 &
fcgi=$!
nginx -p "$PWD" -c nginx.conf -e stderr -g 'daemon off;' &
web=$!
trap 'kill $fcgi $web 2>/dev/null' EXIT
trap exit INT TERM
echo "Serving http://127.0.0.1:8080/Default.aspx (Ctrl-C stops it)"
wait
