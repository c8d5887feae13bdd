#!/usr/bin/env bash
# Builds the C stand-ins into stubs/lib: the Windows DLLs (stubs/win32) as lib<dll>.so, the
# product's native DLLs (stubs/native) under their 32- and 64-bit names, and the stand-in taskbar
# (stubs/explorer) as stubs/lib/explorer. Needs gcc, libx11-dev, libpng-dev and
# libssl-dev.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
cc() { gcc -O2 -Wall -Wno-unused-parameter -fPIC -Iwin32 -Llib -Wl,-rpath,'$ORIGIN' "$@"; }
dll() { local name=$1 src=$2; shift 2; cc -shared -o "lib/lib$name.so" "$src" "$@"; }

dll gdi32 win32/gdi32.c -lX11
dll user32 win32/user32.c -lX11 -lgdi32
dll kernel32 win32/kernel32.c -lX11
dll shell32 win32/shell32.c -lX11
ln -sf libshell32.so lib/libShell32.so
dll shlwapi win32/shlwapi.c
dll dwmapi win32/dwmapi.c -lX11
dll advapi32 win32/advapi32.c
dll wintrust win32/wintrust.c -lcrypto
dll urlmon win32/urlmon.c
dll userenv win32/userenv.c

dll TaskbarDockShellIntegration64 native/shellintegration.c -lX11 -luser32
dll TaskbarDockUtilsNative64 native/utilsnative.c -lgdi32 -luser32 -lshell32 -lpng
dll TaskbarDockLoader64 native/loader.c -lX11 -luser32
for name in TaskbarDockShellIntegration TaskbarDockUtilsNative TaskbarDockLoader; do
    ln -sf "lib${name}64.so" "lib/lib${name}32.so"
done

cc -o lib/explorer explorer/explorer.c -lX11 -lpng

