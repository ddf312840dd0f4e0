#!/usr/bin/env bash
# Builds Express.sln and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Express.sln -nologo -v q

# The stand-in Spaces server, from its built program, for the whole run; stopped when the script exits.
dotnet stubs/SpacesServer/bin/Debug/net10.0/SpacesServer.dll > tests/bin/SpacesServer.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null && wait $server; true' EXIT
server_answers() {
    (exec 3<>/dev/tcp/localhost/8080 && printf 'GET /api/v1/info/baseUrl HTTP/1.0\r\nHost: localhost\r\n\r\n' >&3 && head -n 1 <&3 | grep -q ' 200 ') 2>/dev/null
}
for _ in $(seq 60); do
    server_answers && break
    kill -0 $server 2>/dev/null || break
    sleep 0.5
done
if ! kill -0 $server 2>/dev/null || ! server_answers; then
    echo "The stand-in server did not come up on http://localhost:8080; its log (tests/bin/SpacesServer.log):" >&2
    cat tests/bin/SpacesServer.log >&2
    exit 1
fi

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Express.Tests.dll -noshadow
