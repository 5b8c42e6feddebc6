#!/bin/bash
# Builds the native stand-ins libisacs.so and libctxuserops.so with this machine's gcc into DIR
# (default /opt/Obrotro/VDA/lib64, where the agent's DllImports look). libisacs.so links libpq (libpq-dev).
set -euo pipefail
SRC="$(cd "$(dirname "$0")" && pwd)"
OUT="${1:-/opt/Obrotro/VDA/lib64}"
mkdir -p "$OUT"
CFLAGS="-O2 -Wall -Wextra -Wno-unused-parameter -shared -fPIC -fvisibility=hidden"
gcc $CFLAGS -I"$(pg_config --includedir)" -o "$OUT/libisacs.so" "$SRC/isacs.c" -lpthread -lresolv -lpq
gcc $CFLAGS -o "$OUT/libctxuserops.so" "$SRC/ctxuserops.c"
echo "built $OUT/libisacs.so $OUT/libctxuserops.so"
