#!/bin/sh
# Builds the Windows API stand-ins (libuser32.so, libsas.so, libuxtheme.so) into the folder
# given, or next to this script. Mono finds them for "user32.dll" etc. on LD_LIBRARY_PATH.
set -e
src=$(dirname "$0")
out=${1:-$src}
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$src/user32.c" -lX11 -lXtst
gcc -shared -fPIC -O2 -Wall -o "$out/libsas.so" "$src/sas.c"
gcc -shared -fPIC -O2 -Wall -o "$out/libuxtheme.so" "$src/uxtheme.c"
