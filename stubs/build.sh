#!/bin/sh
# Builds the stand-ins for the Windows DLLs List Desk calls (advapi32.dll credentials,
# nvdaControllerClient.dll) as stubs/lib/lib*.so, for running under Mono on Linux.
# Put stubs/lib on LD_LIBRARY_PATH and stubs/bin on PATH. Not the real things.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for name in advapi32 nvdaControllerClient; do
    if [ "lib/lib$name.so" -nt "$name.c" ]; then
        echo "lib/lib$name.so is up to date"
    else
        gcc -std=c11 -shared -fPIC -O2 -Wall -Wextra -o "lib/lib$name.so" "$name.c"
        echo "built lib/lib$name.so"
    fi
done
