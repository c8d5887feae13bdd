#!/usr/bin/env bash
# Starts the service exe under Mono with what it needs; arguments are passed on to the exe.
set -u
cd "$(dirname "$0")"
exe=001_TaskbarDockUI/bin/Release/net48/TaskbarDockUI.exe
[ -f "$exe" ] || dotnet build 001_TaskbarDockUI/TaskbarDockUI.csproj -c Release -nologo -v q || exit 1
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :57 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb_pid=$!
  trap 'kill $xvfb_pid' EXIT
  export DISPLAY=:57
  sleep 1
fi
export MONO_IOMAP=all
mono "$exe" "$@"
