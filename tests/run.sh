#!/usr/bin/env bash
# Builds everything and runs all tests under Mono on a virtual X display.
# Prints "N passed, N failed" last; exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/TaskbarDockUI.Tests.csproj -c Release -nologo -v q || exit 1
dotnet build tests/ExampleExtension/ExampleExtension.csproj -c Release -nologo -v q || exit 1
dotnet build stubs/activation/ActivationServer.csproj -c Release -nologo -v q || exit 1
bash stubs/build.sh || exit 1
# The runner goes beside the tests and the exe, so that the program's folder (Utils.CurrentFolder, where
# the skin and the extensions are looked for) is the exe's folder, as in a real start.
cp -n ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* tests/bin/Release/net48/
runner=tests/bin/Release/net48/xunit.console.exe
# The Windows host stand-ins (stubs/) take the place of the Windows DLLs.
export MONO_IOMAP=all LD_LIBRARY_PATH=$PWD/stubs/lib MONO_CONFIG=$PWD/stubs/win32/mono-config
# and the Windows tools that the program runs.
export PATH=$PWD/stubs/tools:$PATH
# Settings, registry and data folders of the run go to a fresh home, not the user's.
export HOME=$(mktemp -d)
# The program's state is static, and the licence dialogs pump their own message loop, so they run
# in a process of their own, apart from the tests on the stand-in taskbar's UI thread.
: > /tmp/xunit.out
rc=0
for group in "-class LicenceTests" "-noclass LicenceTests"; do
  xvfb-run -a mono "$runner" tests/bin/Release/net48/TaskbarDockUI.Tests.dll -noshadow -parallel none $group | tee -a /tmp/xunit.out
  [ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
done
sum() { grep -oE "$1: [0-9]+" /tmp/xunit.out | grep -oE '[0-9]+' | awk '{ s += $1 } END { print s + 0 }'; }
total=$(sum Total); failed=$(sum Failed); errors=$(sum Errors)
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ "$rc" -eq 0 ] && [ "${total:-0}" -gt 0 ]
