#!/usr/bin/env bash
# Starts the example host with what it needs: builds, starts the authentication server stand-in
# on 127.0.0.1 (port AUTH_SERVER_PORT, default 5080), writes the plug-in's settings for this run
# under ALLUSERSPROFILE (default .run/ in the checkout) and runs Example.exe under Mono, on
# $DISPLAY when set and otherwise on a virtual display. Arguments go to Example.exe, e.g.: example/start.sh DirectAction UserID=alice Context=41
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export ALLUSERSPROFILE="${ALLUSERSPROFILE:-$root/.run}" MONO_IOMAP=all
port="${AUTH_SERVER_PORT:-5080}"

dotnet build "$root/example/Example.csproj" -v q -nologo >/dev/null
dotnet build "$root/stubs/AuthServer/AuthServer.csproj" -v q -nologo >/dev/null

mkdir -p "$ALLUSERSPROFILE/MibeRen.Script"
cat > "$ALLUSERSPROFILE/MibeRen.Script/settings.json" <<JSON
{"ApplicationKey":"app-id","SecretKey":"app-secret","LaunchUrl":"http://127.0.0.1:$port","Timeout":1,"BleTimeout":10,"MaxRetries":3,"LogoutDelay":10,"EnableDiagnostics":true,"DeviceType":"AutoSelect"}
JSON

AUTH_SERVER_PORT=$port mono "$root/stubs/AuthServer/bin/Debug/net48/AuthServer.exe" &
pids=$!
# STUB_CITRIX_PORT makes the session a Citrix one, with the client device stand-in on that port.
if [ -n "${STUB_CITRIX_PORT:-}" ]; then
  dotnet build "$root/stubs/CitrixClient/CitrixClient.csproj" -v q -nologo >/dev/null
  mono "$root/stubs/CitrixClient/bin/Debug/net48/CitrixClient.exe" &
  pids="$pids $!"
fi
trap 'kill $pids 2>/dev/null' EXIT
for p in $port ${STUB_CITRIX_PORT:-}; do
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$p") 2>/dev/null && break; sleep 0.2; done
done

cd "$root/example/bin/Debug/net48"
if [ -n "${DISPLAY:-}" ]; then
  mono Example.exe "$@"
else
  xvfb-run -a mono Example.exe "$@"
fi
