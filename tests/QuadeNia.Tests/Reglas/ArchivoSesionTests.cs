/*
 * Tests the session file helpers. ConReintentos retries an operation only while it fails with a
 * lock-type error, up to Intentos attempts with Espera between them, and then throws
 * SesionOcupadaException. Escribir writes through a temporary file named per process next to the
 * target.
 */
using System.Diagnostics;
using QuadeNia.Nucleo;
using static QuadeNia.Nucleo.ArchivoSesion;

namespace QuadeNia.Tests.Reglas;

public class ArchivoSesionTests : IDisposable
{
    /// <summary>
    /// Espera is static and shared: its value is saved here and restored in Dispose, while the
    /// constructor shortens it to 5 ms so retry loops run fast.
    /// </summary>
    readonly TimeSpan _espera = Espera;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public ArchivoSesionTests() => Espera = TimeSpan.FromMilliseconds(5);

    public void Dispose()
    {
        Espera = _espera;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ConReintentos_ReintentaSoloLosBloqueosHastaIntentos()
    {
        int n = 0;
        // HResult 32 counts as a lock: two failures, then the third call returns 42.
        Assert.Equal(42, ConReintentos(() => ++n < 3 ? throw new IOException("cogido", 32) : 42));
        Assert.Equal(3, n);

        n = 0;
        // This HResult is also treated as a lock. After Intentos failed attempts, the last
        // exception becomes the inner exception.
        var bloqueo = new IOException("cogido", unchecked((int)0x80070021));
        var ex = Assert.Throws<SesionOcupadaException>(() => ConReintentos<int>(() => { n++; throw bloqueo; }));
        Assert.Same(bloqueo, ex.InnerException);
        Assert.Equal(Intentos, n);

        n = 0;
        // Access denied is retried like a lock too.
        Assert.Throws<SesionOcupadaException>(() => ConReintentos<int>(() => { n++; throw new UnauthorizedAccessException(); }));
        Assert.Equal(Intentos, n);

        n = 0; // disco lleno: reintentar no lo arregla
        Assert.Throws<IOException>(() => ConReintentos<int>(() => { n++; throw new IOException("lleno", 112); }));
        Assert.Equal(1, n);
        Assert.True(EsBloqueo(new IOException("", 11))); // EWOULDBLOCK fuera de Windows
        Assert.False(EsBloqueo(new InvalidOperationException()));
    }

    [Fact]
    public void Escribir_ConElTemporalCogidoSeRindeSinDejarRastroYLuegoEscribe()
    {
        string ruta = Path.Combine(_dir, "sesion.json");
        // The temp name is the target plus the process id and .tmp. Holding it open with
        // FileShare.None makes Escribir fail as locked.
        string temporal = $"{ruta}.{Process.GetCurrentProcess().Id}.tmp";
        using (new FileStream(temporal, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            // Mono informa del archivo cogido como violación de uso compartido (HResult 32).
            var ex = Assert.Throws<SesionOcupadaException>(() => Escribir(ruta, "a"));
            Assert.True(EsBloqueo(ex.InnerException!));
        }
        // After giving up, neither the target nor a temp file is left behind.
        Assert.Empty(Directory.GetFiles(_dir));

        // Two writes in a row leave only the target, and the second content replaces the first.
        Escribir(ruta, "x");
        Escribir(ruta, "{}");
        Assert.Equal([ruta], Directory.GetFiles(_dir));
        Assert.Equal("{}", Leer(ruta));
    }
}
