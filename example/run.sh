#!/usr/bin/env bash
# Runs the example web application: builds the library into example/bin, starts PostgreSQL and
# the SQL Server stand-in, then fastcgi-mono-server4 behind nginx on 127.0.0.1:8080, and stays in
# the foreground until stopped. Needs mono-complete, mono-fastcgi-server4 and nginx-light.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/.." && pwd)

dotnet build "$root/AspAuthentication/AspAuthentication.csproj" -c Release -o "$here/bin" -nologo -v q >/dev/null
bash "$root/stubs/SqlServer/start.sh"

fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:9000 &
fastcgi=$!
trap 'kill $fastcgi 2>/dev/null' EXIT
echo "The example answers on http://127.0.0.1:8080/Account.ashx"
nginx -p "$here" -c "$here/nginx.conf"
