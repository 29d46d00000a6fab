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
    dotnet build "$RAIZ/stubs/Servidor" -nologo -v q
    mkdir -p "$LIB"
    gcc -shared -fPIC -O2 -o "$LIB/libdwmapi.so" "$RAIZ/stubs/dwmapi/dwmapi.c"
    "$RAIZ/stubs/cldapi/build.sh" "$LIB" >/dev/null
}

# Arranca el servidor stand-in (si no hay uno ya en el puerto), lleva {despacho}.elvinex.test a 127.0.0.1
# y hace que Mono confíe en su certificado.
arrancar_servidor() {
    if ! grep -q "$DESPACHO_DEMO.elvinex.test" /etc/hosts; then
        echo "127.0.0.1 $DESPACHO_DEMO.elvinex.test" >> /etc/hosts \
            || { echo "Añada '127.0.0.1 $DESPACHO_DEMO.elvinex.test' a /etc/hosts (hace falta root)" >&2; return 1; }
    fi
    if ! (exec 3<>"/dev/tcp/127.0.0.1/$SERVIDOR_PUERTO") 2>/dev/null; then
        rm -f "$SERVIDOR_CERT"
        dotnet "$RAIZ/stubs/Servidor/bin/Debug/net10.0/Servidor.dll" > "${TMPDIR:-/tmp}/quadenia-servidor-$SERVIDOR_PUERTO.log" 2>&1 &
        SERVIDOR_PID=$!
        for _ in $(seq 100); do
            grep -q "Servidor listo" "${TMPDIR:-/tmp}/quadenia-servidor-$SERVIDOR_PUERTO.log" 2>/dev/null && break
            sleep 0.2
        done
    fi
    confiar_certificado
}

# El certificado del servidor, en el almacén de Mono del HOME actual.
confiar_certificado() {
    cert-sync --user "$SERVIDOR_CERT" >/dev/null
}

parar_servidor() {
    if [ -n "${SERVIDOR_PID:-}" ]; then kill "$SERVIDOR_PID" 2>/dev/null || true; fi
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
