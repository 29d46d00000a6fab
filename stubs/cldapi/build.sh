#!/bin/bash
# Compila el stand-in de cldapi.dll (libcldapi.so) y el del Explorador (explorer) en la carpeta
# dada, por defecto stubs/cldapi/build/. Mono lo encuentra con LD_LIBRARY_PATH=<esa carpeta>.
set -euo pipefail
aqui="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
dest="${1:-$aqui/build}"
mkdir -p "$dest"
gcc -shared -fPIC -O2 -pthread -o "$dest/libcldapi.so" "$aqui/cldapi.c"
gcc -O2 -o "$dest/explorer" "$aqui/explorer.c" -L"$dest" -lcldapi -Wl,-rpath,'$ORIGIN'
echo "$dest/libcldapi.so $dest/explorer"
