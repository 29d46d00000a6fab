/*
 * Tests the paged tree listing. Sincronizar asks an IFuenteArbol for pages, passes each page's
 * Cursor to the next call, and stops at a page without HayMas; folders and documents are then
 * spread by expediente radicado or into the personal area. The tests check which failures mark the
 * listing unavailable and which keep an error, that a BadRequest after a cursor restarts the walk
 * only once, that Limpiar wins over a pending page, and how Aplicar edits the tree afterwards.
 */
using QuadeNia.Nucleo;
using static System.Net.HttpStatusCode;

namespace QuadeNia.Tests.Reglas;

public class ArbolListadoTests
{
    // Sirve en orden páginas o fallos y apunta los cursores.
    sealed class Fuente(params object[] respuestas) : IFuenteArbol
    {
        readonly Queue<object> _cola = new(respuestas);
        public List<string?> Cursores { get; } = [];

        public Task<RespuestaListado> Listado(string cursor, CancellationToken ct = default)
        {
            Cursores.Add(cursor);
            var r = _cola.Dequeue();
            // A queued exception is thrown at once, a queued task is returned as is so a test can
            // hold a page pending, and anything else is wrapped as a completed page. An empty
            // queue makes Dequeue throw.
            return r is Exception e ? throw e : r as Task<RespuestaListado> ?? Task.FromResult((RespuestaListado)r);
        }

        public Task<RespuestaDocumentos> DocumentosDeExpediente(int radicado, CancellationToken ct = default) => throw new InvalidOperationException();
        public Task<RespuestaDocumentos> MisDocumentos(CancellationToken ct = default) => throw new InvalidOperationException();
    }

    /// <summary>
    /// One shared instance, so the test can check by reference that page 1's root is kept even
    /// though the last page brings an empty one.
    /// </summary>
    static readonly RaizListado Raiz1 = new() { Sistemas = ["elvinex"] };

    // Página 1: carpeta y documento del expediente 7 y personales.
    static RespuestaListado P1() => new()
    {
        Raiz = Raiz1, HayMas = true, Cursor = "c1", CursorCambios = "k1",
        Expedientes = [new() { Radicado = 7, Nombre = "Pérez", Secciones = ["documentos"] }],
        Carpetas = [new() { Id = 1, Radicado = 7 }, new() { Id = 2 }],
        Documentos = [new() { Id = 10, Radicado = 7, Contenedor = "expediente", Seccion = "documentos" }, new() { Id = 11, Contenedor = "personal" }],
    };

    // Última: renombra la carpeta 1; un documento del 9, que no vino como expediente.
    static RespuestaListado P2() => new()
    {
        Raiz = new(), Cursor = "c2", CursorCambios = "k2",
        Carpetas = [new() { Id = 1, Radicado = 7, Nombre = "renombrada" }],
        Documentos = [new() { Id = 12, Radicado = 9, Contenedor = "expediente" }],
    };

    static FuenteArbolException Http(System.Net.HttpStatusCode s) => new(s);

    [Fact]
    public async Task Recorrido_PaginadoRepartePorExpedienteYPersonal()
    {
        var l = new ArbolListado();
        var f = new Fuente(P1(), P2());
        Assert.True(await l.Sincronizar(f));

        Assert.True(l.Completo && !l.ListadoNoDisponible);
        // The first call carries a null cursor and the second carries c1 from page 1. The change
        // cursor kept is the last page's k2.
        Assert.Equal(new string?[] { null, "c1" }, f.Cursores);
        Assert.Equal("k2", l.CursorCambios);
        Assert.Same(Raiz1, l.Raiz);
        Assert.Equal(2, l.LlamadasDelUltimoListado);
        // Expedientes 7 and 9 (9 known only through document 12), and documents 10, 11 and 12.
        Assert.Equal((2, 3), (l.Expedientes, l.Documentos));
        var e7 = l.ExpedienteEnMemoria(7)!;
        Assert.Equal("Pérez", e7.Nombre);
        Assert.Equal(10, Assert.Single(e7.Documentos).Id);
        // Folder 1 comes in both pages; the second replaces the first by Id instead of adding a
        // copy.
        Assert.Equal("renombrada", Assert.Single(e7.Carpetas!).Nombre);
        // El 9 consta, pero sin secciones no cuenta como expediente en memoria.
        Assert.Null(l.ExpedienteEnMemoria(9));
        // Document 11 and folder 2 have no radicado, so they land in the personal area.
        var p = await l.Personales(f);
        Assert.Equal((11, 2), (Assert.Single(p.Documentos).Id, Assert.Single(p.Carpetas!).Id));
    }

    [Fact]
    public async Task Un404_SoloEnLaPrimeraLlamadaEsListadoNoDisponible()
    {
        var l = new ArbolListado();
        // A 404 on the very first call sets ListadoNoDisponible and stores no error.
        Assert.False(await l.Sincronizar(new Fuente(Http(NotFound))));
        Assert.True(l.ListadoNoDisponible && !l.Completo);
        Assert.Null(l.UltimoError);

        var l2 = new ArbolListado();
        var tarde = Http(NotFound);
        // A 404 after one page is an ordinary failure: that exception is kept in UltimoError and
        // LlamadasDelUltimoListado stays at 1.
        Assert.False(await l2.Sincronizar(new Fuente(P1(), tarde)));
        Assert.False(l2.ListadoNoDisponible || l2.Completo);
        Assert.Same(tarde, l2.UltimoError);
        Assert.Equal(1, l2.LlamadasDelUltimoListado);
    }

    [Fact]
    public async Task TrasUnRecorridoCompleto_UnoFallidoNoQuedaComoCompleto()
    {
        var l = new ArbolListado();
        Assert.True(await l.Sincronizar(new Fuente(P1(), P2())));
        // A failed later walk clears Completo instead of leaving the earlier success standing. A
        // first-call 404 afterwards still switches to unavailable.
        Assert.False(await l.Sincronizar(new Fuente(P1(), Http(InternalServerError))));
        Assert.False(l.Completo);
        Assert.False(await l.Sincronizar(new Fuente(Http(NotFound))));
        Assert.True(l.ListadoNoDisponible && !l.Completo);
    }

    [Fact]
    public async Task Limpiar_DuranteUnRecorridoNoDejaQueLoVuelvaALlenar()
    {
        var l = new ArbolListado();
        var pagina = new TaskCompletionSource<RespuestaListado>();
        // The page is held pending so that Limpiar runs mid-walk. When the page resolves,
        // Sincronizar returns false and nothing is added: counts are zero and there is no change
        // cursor.
        var sincronizando = l.Sincronizar(new Fuente(pagina.Task));
        l.Limpiar();
        pagina.SetResult(P2());
        Assert.False(await sincronizando);
        Assert.Equal((0, 0, null), (l.Expedientes, l.Documentos, l.CursorCambios));
    }

    [Fact]
    public async Task BadRequestAMitad_ReiniciaUnaVezYElSegundoAborta()
    {
        var l = new ArbolListado();
        var f = new Fuente(P1(), Http(BadRequest), P1(), P2());
        Assert.True(await l.Sincronizar(f));
        // Cursors run null, c1 and then null, c1 again: the BadRequest after c1 restarted the walk
        // from scratch.
        Assert.Equal(new string?[] { null, "c1", null, "c1" }, f.Cursores);
        Assert.Equal(3, l.Documentos); // lo de la primera pasada se descartó
        Assert.Null(l.UltimoError);

        var l2 = new ArbolListado();
        var segundo = Http(BadRequest);
        // A second BadRequest in the same call aborts. That exception is kept and no expedientes
        // remain.
        Assert.False(await l2.Sincronizar(new Fuente(P1(), Http(BadRequest), P1(), segundo)));
        Assert.False(l2.Completo);
        Assert.Same(segundo, l2.UltimoError);
        Assert.Equal(0, l2.Expedientes);

        var f3 = new Fuente(Http(BadRequest)); // sin cursor no hay nada caducado
        Assert.False(await new ArbolListado().Sincronizar(f3));
        // Only one call is made, so the BadRequest is not retried here.
        Assert.Single(f3.Cursores);
    }

    [Fact]
    public async Task Aplicar_SustituyeRetiraYDescartaElExpedienteSinSeccion()
    {
        var l = new ArbolListado();
        var f = new Fuente(P1(), P2());
        await l.Sincronizar(f);
        // Personales is fetched before the Aplicar calls, so the checks below show later changes
        // landing in this same returned object.
        var personales = await l.Personales(f);

        // Aplicar replaces document 10 by Id and removes it when Eliminado. Id 13 with no radicado
        // joins the personal list. A document for expediente 55, which is not in memory, does not
        // create it, so the count stays 2.
        l.Aplicar(new DocumentoSync { Id = 10, Radicado = 7, Seccion = "documentos", Nombre = "nuevo" });
        Assert.Equal("nuevo", Assert.Single(l.ExpedienteEnMemoria(7)!.Documentos).Nombre);
        l.Aplicar(new DocumentoSync { Id = 10, Radicado = 7, Eliminado = true });
        Assert.Empty(l.ExpedienteEnMemoria(7)!.Documentos);
        l.Aplicar(new DocumentoSync { Id = 13 });
        Assert.Equal(2, personales.Documentos.Count);
        l.Aplicar(new DocumentoSync { Id = 14, Radicado = 55, Seccion = "documentos" });
        Assert.Equal(2, l.Expedientes);

        // Folders follow the same rules: replace by Id, remove on Eliminado, and no radicado goes
        // to the personal list.
        l.Aplicar(new CarpetaSync { Id = 1, Radicado = 7, Nombre = "otra" });
        Assert.Equal("otra", Assert.Single(l.ExpedienteEnMemoria(7)!.Carpetas!).Nombre);
        l.Aplicar(new CarpetaSync { Id = 1, Radicado = 7, Eliminado = true });
        Assert.Empty(l.ExpedienteEnMemoria(7)!.Carpetas!);
        l.Aplicar(new CarpetaSync { Id = 3 });
        Assert.Equal(2, personales.Carpetas!.Count);

        // Un documento nuevo sin sección: la copia del expediente ya no vale.
        l.Aplicar(new DocumentoSync { Id = 15, Radicado = 7 });
        Assert.Null(l.ExpedienteEnMemoria(7));
        // Dropping expediente 7 lowers the count from 2 to 1.
        Assert.Equal(1, l.Expedientes);
    }
}
