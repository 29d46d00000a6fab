# Piezas comunes de ./iniciar y ./probar: construir, el servidor stand-in y la pantalla.
RAIZ=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
LIB="$RAIZ/stubs/lib"
EXE="$RAIZ/src/bin/Debug/net48/QuadeNia.exe"
export SERVIDOR_PUERTO=${SERVIDOR_PUERTO:-8443}
export SERVIDOR_CERT=${SERVIDOR_CERT:-$RAIZ/stubs/Servidor/run/servidor.crt}
DESPACHO_DEMO=demo

# El programa, las pruebas, los stand-ins nativos (en stubs/lib) y el servidor stand-in.
construir() {
    dotnet build "$RAIZ/QuadeNia.slnx" -nologo -v q
    mkdir -p "$LIB"
    gcc -shared -fPIC -O2 -o "$LIB/libdwmapi.so" "$RAIZ/stubs/dwmapi/dwmapi.c"
}

# Entorno de Mono para el programa: rutas con \, los .so de stubs/lib y explorer.exe/xdg-open de stubs/bin.
entorno_mono() {
    export MONO_IOMAP=all
    export LD_LIBRARY_PATH="$LIB${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
    export PATH="$RAIZ/stubs/bin:$PATH"
}

# Corre el comando bajo Xvfb cuando no hay pantalla.
con_pantalla() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}
