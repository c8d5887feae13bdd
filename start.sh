#!/usr/bin/env bash
# Starts the service exe under Mono with the Windows host stand-ins of stubs/: Xvfb when there is no
# DISPLAY, the stand-in taskbar with the sample buttons, the activation server, then the exe; arguments
# are passed on.
set -u
cd "$(dirname "$0")"
top=$PWD
exe=TaskbarDockUI/bin/Release/net48/TaskbarDockUI.exe
server=stubs/activation/bin/Release/net48/ActivationServer.exe
if [ ! -f "$exe" ] || [ ! -f stubs/lib/explorer ] || [ ! -f "$server" ]; then
  dotnet build TaskbarDockUI/TaskbarDockUI.csproj -c Release -nologo -v q || exit 1
  dotnet build stubs/activation/ActivationServer.csproj -c Release -nologo -v q || exit 1
  bash stubs/build.sh || exit 1
fi
pids=()
# A taskbar that /restartexplorer restarted is a new process on this start's buttons file.
trap 'kill "${pids[@]}" 2>/dev/null; [ -z "${run:-}" ] || pkill -f "^$top/stubs/lib/explorer $run/"' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :57 -screen 0 1280x800x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:57
  sleep 1
fi
# The taskbar's pinned links live where Mono puts the roaming application data.
pinned="${XDG_CONFIG_HOME:-$HOME/.config}/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar"
mkdir -p "$pinned"
cp -n stubs/explorer/sample/*.lnk "$pinned/"
run=$(mktemp -d)
sed "s|PINNED|$pinned|" stubs/explorer/sample/buttons.txt > "$run/buttons.txt"
export LD_LIBRARY_PATH=$top/stubs/lib MONO_CONFIG=$top/stubs/win32/mono-config MONO_IOMAP=all
# The Windows tools that the installer switches run (schtasks, sc, regsvr32, icacls).
export PATH=$top/stubs/tools:$PATH
# A taskbar on this display, of whichever start, serves; one on another display does not.
if ! xdotool search --class '^Shell_TrayWnd$' >/dev/null; then
  "$top/stubs/lib/explorer" "$run/buttons.txt" & pids+=($!)
  sleep 0.5
fi
# The activation server stand-in, reached as the vendor's host through http_proxy, unless one runs already.
if ! pgrep -f "$server 18057" >/dev/null; then
  mono "$server" 18057 & pids+=($!)
fi
export http_proxy=http://127.0.0.1:18057
mono "$top/$exe" "$@"
