#!/usr/bin/env bash
# Starts the agent on this machine against the local stand-in for its two servers. Run as root:
# it first does what the Windows installer would (registry values, a writable log folder).
#   stubs/run-local.sh            tray mode, as the non-root desktop user $TRAY_USER (default
#                                 trayapp, created if missing); DISPLAY needs a system tray
#   stubs/run-local.sh --system   background mode, as root (Mono treats root as SYSTEM)
# Mono's Windows Forms needs DISPLAY in both modes.
# The server stops when the app exits.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
base=${TRAYAPP_LOCAL:-/tmp/trayapp-local}
port=${PORT:-8765}
url=http://127.0.0.1:$port
api_user=local-api
api_password=local-secret
tenant=5f0c6a8e-3b1d-4c2e-9a7f-000000000001
host=$(hostname)
tray_user=${TRAY_USER:-trayapp}

dotnet build -v q "$repo/src/TrayApp.csproj"
dotnet build -v q "$repo/stubs/ApiServer/ApiServer.csproj"

# One tenant: this machine, assigned to the tray user, and one more machine.
rm -rf "$base"
mkdir -p "$base/data/tenant/$tenant"
cat > "$base/data/tenant/$tenant/$tenant.json" <<JSON
{
  "tenantName": "Local tenant",
  "tenantUUID": "$tenant",
  "machines": [
    { "machineName": "$host", "dns": "$host.local", "assignedUsers": [ "$tray_user" ] },
    { "machineName": "OTHER-PC", "dns": "other-pc.local", "assignedUsers": [ "someone" ] }
  ]
}
JSON
mono "$repo/stubs/ApiServer/bin/Debug/net48/ApiServer.exe" "$url/" "$base/data" "$api_user" "$api_password" > "$base/server.log" 2>&1 &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done

# The app's output folder, pointed at the server. libgdiplus can't measure a font from a
# PrivateFontCollection, so under Mono the form fails to open while the font lies beside the
# exe; without it the form opens after its "Font Load Error" box.
cp -r "$repo/src/bin/Debug/net48" "$base/run"
rm "$base/run/NeueMontreal-Regular.otf"
sed -i -e "s|https://devices-api.example|$url|" -e "s|https://assignments.example|$url|" "$base/run/TrayApp.exe.config"

# What the installer does on Windows; HKEY_USERS\S-1-5-18 always exists there.
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Melviren\");
k.SetValue(\"tenant_uuid\", \"$tenant\"); k.SetValue(\"api_username\", \"$api_user\"); k.SetValue(\"api_password\", \"$api_password\");
k.Close(); Microsoft.Win32.Registry.Users.CreateSubKey(\"S-1-5-18\").Close();"
mkdir -p /usr/share/Melviren/BrokerAgent/logs
export PATH="$repo/stubs:$PATH"

cd "$base/run"
if [ "${1:-}" = --system ]; then
    mono TrayApp.exe
else
    id "$tray_user" >/dev/null 2>&1 || useradd -m "$tray_user"
    chown -R "$tray_user" "$base/run" /usr/share/Melviren/BrokerAgent/logs /etc/mono/registry/Users/s-1-5-18
    runuser -u "$tray_user" -- env PATH="$PATH" DISPLAY="${DISPLAY:-}" mono TrayApp.exe
fi
