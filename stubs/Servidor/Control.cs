// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Text;

namespace Servidor;

/// <summary>
/// /_control/*: cambios hechos "desde la web" mientras corre, el estado entero y el inyector de
/// fallos, para una persona o una prueba. Sin autenticación; cada cambio entra en la secuencia.
/// </summary>
public static class Control
{
    public sealed record CuerpoDoc(string? Nombre, string? Contenido, string? ContenidoBase64, int? Radicado, string? Seccion,
        int? CarpetaId, string? Usuario, int? CompartidaId, string? Ruta, string? MimeType, bool? Falla);
    public sealed record CuerpoCarpeta(string? Nombre, int? Radicado, string? Usuario, int? ParentId);
    public sealed record CuerpoExpediente(int Radicado, string? Nombre, string? Sistema, List<string>? Secciones);
    public sealed record CuerpoCompartida(string? Nombre, string? Usuario);

    public static void Mapear(WebApplication app, Estado e)
    {
        var g = app.MapGroup("/_control");

        g.MapGet("/estado", () => { lock (e.Cerrojo) return Results.Ok(Foto(e)); });

        g.MapPost("/reiniciar", () =>
        {
            e.Reiniciar();
            lock (e.Cerrojo) return Results.Ok(new { success = true, secuencia = e.Secuencia });
        });

        // MARK: documentos

        g.MapPost("/documentos", (CuerpoDoc b) =>
        {
            lock (e.Cerrojo)
            {
                var d = e.CrearDocumento(b.Nombre, Bytes(b), b.MimeType, b.Radicado, b.Seccion, b.CarpetaId,
                    b.Usuario, b.CompartidaId, b.Ruta, "alta (control)");
                d.Falla = b.Falla == true;
                return Hecho(e, d);
            }
        });
        g.MapPut("/documentos/{id:int}/contenido", (int id, CuerpoDoc b) =>
        {
            lock (e.Cerrojo) { var d = Doc(e, id); e.NuevaVersion(d, Bytes(b), b.MimeType); return Hecho(e, d); }
        });
        g.MapPost("/documentos/{id:int}/renombrar", (int id, CuerpoDoc b) =>
        {
            lock (e.Cerrojo) { var d = Doc(e, id); e.RenombrarDocumento(d, b.Nombre); return Hecho(e, d); }
        });
        g.MapPost("/documentos/{id:int}/mover", (int id, CuerpoDoc b) =>
        {
            lock (e.Cerrojo) { var d = Doc(e, id); e.MoverDocumento(d, b.Radicado, b.Seccion, b.CarpetaId, b.Usuario); return Hecho(e, d); }
        });
        g.MapDelete("/documentos/{id:int}", (int id) =>
        {
            lock (e.Cerrojo) { var d = Doc(e, id); e.EliminarDocumento(d); return Hecho(e, d); }
        });

        // MARK: carpetas

        g.MapPost("/carpetas", (CuerpoCarpeta b) =>
        {
            lock (e.Cerrojo) return Hecho(e, e.CrearCarpeta(b.Nombre, b.Radicado, b.Usuario?.ToLowerInvariant(), b.ParentId));
        });
        g.MapPost("/carpetas/{id:int}/renombrar", (int id, CuerpoCarpeta b) =>
        {
            lock (e.Cerrojo) { var k = Carp(e, id); e.RenombrarCarpeta(k, b.Nombre); return Hecho(e, k); }
        });
        // Sin radicado ni usuario: al contenedor de la carpeta madre, o al suyo (a la raíz).
        g.MapPost("/carpetas/{id:int}/mover", (int id, CuerpoCarpeta b) =>
        {
            lock (e.Cerrojo)
            {
                var k = Carp(e, id);
                int? radicado = b.Radicado;
                string? usuario = b.Usuario?.ToLowerInvariant();
                if (radicado is null && usuario is null)
                {
                    var referencia = b.ParentId is int p ? Carp(e, p) : k;
                    (radicado, usuario) = (referencia.Radicado, referencia.Usuario);
                }
                e.MoverCarpeta(k, b.ParentId, radicado, usuario, b.Nombre);
                return Hecho(e, k);
            }
        });
        g.MapDelete("/carpetas/{id:int}", (int id) =>
        {
            lock (e.Cerrojo) { var k = Carp(e, id); e.EliminarCarpeta(k); return Hecho(e, k); }
        });

        // MARK: expedientes

        g.MapPost("/expedientes", (CuerpoExpediente b) =>
        {
            lock (e.Cerrojo)
            {
                string sistema = (b.Sistema ?? (b.Radicado is >= 100000 and <= 199999 ? "reclamacion" : "elvinex")).ToLowerInvariant();
                if (b.Radicado <= 0) throw new Rechazo(400, "RADICADO_INVALIDO", "Falta el radicado");
                if (sistema is not ("elvinex" or "reclamacion")) throw new Rechazo(400, "SISTEMA_DESCONOCIDO", $"Sistema desconocido: {sistema}");
                if (e.ExpedienteDe(b.Radicado) is not null) throw new Rechazo(409, "EXPEDIENTE_EXISTE", $"Ya existe el expediente {b.Radicado}");
                var x = new Expediente
                {
                    Radicado = b.Radicado, Nombre = b.Nombre ?? $"Expediente {b.Radicado}", Sistema = sistema,
                    Secciones = b.Secciones ?? (sistema == "reclamacion" ? ["documentos", "actuaciones-prejudiciales"] : ["documentos", "actuaciones"]),
                };
                e.Expedientes.Add(x);
                e.Anotar($"expediente nuevo {x.Radicado}");
                return Results.Ok(new { success = true, expediente = x, secuencia = e.Secuencia });
            }
        });
        g.MapPost("/expedientes/{radicado:int}/renombrar", (int radicado, CuerpoExpediente b) =>
        {
            lock (e.Cerrojo)
            {
                var x = Exp(e, radicado);
                x.Nombre = string.IsNullOrWhiteSpace(b.Nombre) ? throw new Rechazo(400, "NOMBRE_INVALIDO", "Falta el nombre") : b.Nombre.Trim();
                e.Anotar($"expediente {radicado} renombrado → «{x.Nombre}»");
                return Results.Ok(new { success = true, expediente = x, secuencia = e.Secuencia });
            }
        });
        // Quitar el expediente: sus carpetas y documentos dejan de verse (vuelven si se añade de nuevo).
        g.MapDelete("/expedientes/{radicado:int}", (int radicado) =>
        {
            lock (e.Cerrojo)
            {
                e.Expedientes.Remove(Exp(e, radicado));
                e.Anotar($"expediente {radicado} retirado");
                return Results.Ok(new { success = true, secuencia = e.Secuencia });
            }
        });

        // MARK: compartidas

        // Dar: a la compartida de ese nombre (la crea si no existe) se le añade el usuario.
        g.MapPost("/compartidas", (CuerpoCompartida b) =>
        {
            lock (e.Cerrojo)
            {
                string nombre = Estado.NombreValido(b.Nombre);
                string usuario = b.Usuario?.ToLowerInvariant() ?? throw new Rechazo(400, "USUARIO_REQUERIDO", "Falta el usuario");
                var c = e.Compartidas.FirstOrDefault(x => x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
                if (c is null) e.Compartidas.Add(c = new Compartida { Id = e.NuevaCompartidaId(), Nombre = nombre });
                if (!c.Usuarios.Contains(usuario)) c.Usuarios.Add(usuario);
                e.Anotar($"compartida {c.Id} dada a {usuario}");
                return Results.Ok(new { success = true, compartida = c, secuencia = e.Secuencia });
            }
        });
        g.MapPost("/compartidas/{id:int}/quitar", (int id, CuerpoCompartida b) =>
        {
            lock (e.Cerrojo)
            {
                var c = e.Compartidas.FirstOrDefault(x => x.Id == id) ?? throw new Rechazo(404, "COMPARTIDA_NO_ENCONTRADA", $"No existe la compartida {id}");
                string usuario = b.Usuario?.ToLowerInvariant() ?? throw new Rechazo(400, "USUARIO_REQUERIDO", "Falta el usuario");
                if (!c.Usuarios.Remove(usuario)) throw new Rechazo(404, "NO_COMPARTIDA", $"{usuario} no tiene la compartida {id}");
                e.Anotar($"compartida {c.Id} quitada a {usuario}");
                return Results.Ok(new { success = true, compartida = c, secuencia = e.Secuencia });
            }
        });

        // MARK: inyector de fallos

        g.MapPost("/fallo", (Fallo f) =>
        {
            if (string.IsNullOrEmpty(f.Prefijo) || !f.Prefijo.StartsWith('/')) throw new Rechazo(400, "PREFIJO_INVALIDO", "prefijo debe empezar por /");
            lock (e.Cerrojo) { e.Fallos.Add(f); return Results.Ok(new { success = true, fallos = e.Fallos.ToList() }); }
        });
        g.MapDelete("/fallo", () => { lock (e.Cerrojo) { e.Fallos.Clear(); return Results.Ok(new { success = true }); } });
    }

    private static byte[] Bytes(CuerpoDoc b)
    {
        try { return b.ContenidoBase64 is { } b64 ? Convert.FromBase64String(b64) : Encoding.UTF8.GetBytes(b.Contenido ?? ""); }
        catch (FormatException) { throw new Rechazo(400, "BASE64_INVALIDO", "contenidoBase64 no es Base64"); }
    }

    private static Documento Doc(Estado e, int id) =>
        e.Documentos.FirstOrDefault(d => d.Id == id && !d.Eliminado) ?? throw new Rechazo(404, "DOCUMENTO_NO_ENCONTRADO", $"No existe el documento {id}");

    private static Carpeta Carp(Estado e, int id) =>
        e.Carpetas.FirstOrDefault(k => k.Id == id && !k.Eliminado) ?? throw new Rechazo(404, "CARPETA_NO_ENCONTRADA", $"No existe la carpeta {id}");

    private static Expediente Exp(Estado e, int radicado) =>
        e.ExpedienteDe(radicado) ?? throw new Rechazo(404, "EXPEDIENTE_NO_ENCONTRADO", $"No existe el expediente {radicado}");

    private static IResult Hecho(Estado e, Documento d) => Results.Ok(new { success = true, documento = FotoDoc(e, d), secuencia = e.Secuencia });
    private static IResult Hecho(Estado e, Carpeta k) => Results.Ok(new { success = true, carpeta = FotoCarpeta(e, k), secuencia = e.Secuencia });

    private static readonly UTF8Encoding Estricto = new(false, true);

    private static object FotoDoc(Estado e, Documento d)
    {
        string? texto;
        try { texto = Estricto.GetString(d.Bytes); } catch (ArgumentException) { texto = null; }
        return new
        {
            d.Id, d.Nombre, tamano = d.Bytes.LongLength, d.UpdatedAt, d.Radicado, d.CarpetaId, d.Seccion, d.Contenedor,
            d.MimeType, d.Version, d.Eliminado, d.Usuario, d.CompartidaId, d.Ruta, d.Falla, d.Seq, d.Cambiado,
            contenido = texto, contenidoBase64 = Convert.ToBase64String(d.Bytes),
        };
    }

    private static object FotoCarpeta(Estado e, Carpeta k)
    {
        var c = e.ASync(k);
        return new { c.Id, c.Nombre, c.Ruta, c.RutaPadre, c.ParentId, c.CreatedAt, c.UpdatedAt, c.Radicado, c.Eliminado, k.Usuario, k.Seq, k.Cambiado };
    }

    /// <summary>El estado entero, para mirarlo o para que una prueba lo compruebe.</summary>
    private static object Foto(Estado e) => new
    {
        secuencia = e.Secuencia,
        despachos = e.Despachos.ToList(),
        usuarios = e.Usuarios.Select(u => new { u.Correo, u.Despacho, u.Drive, u.Reclamaciones }).ToList(),
        expedientes = e.Expedientes.OrderBy(x => x.Radicado).Select(x => new { x.Radicado, x.Nombre, x.Sistema, secciones = x.Secciones.ToList() }).ToList(),
        carpetas = e.Carpetas.Select(k => FotoCarpeta(e, k)).ToList(),
        documentos = e.Documentos.Select(d => FotoDoc(e, d)).ToList(),
        compartidas = e.Compartidas.Select(c => new { c.Id, c.Nombre, usuarios = c.Usuarios.ToList(), carpetas = c.Carpetas.ToList() }).ToList(),
        subidas = e.Subidas.Values.Select(s => new { s.Id, s.Usuario, s.Nombre, s.Tamano, s.Radicado, s.EdicionDe, recibida = s.Bytes is not null, s.DocumentoId }).ToList(),
        reconciliado = e.UltimoReconciliado,
        reconciliados = e.Reconciliados.ToList(),
        cambios = e.Registro.ToList(),
        fallos = e.Fallos.Select(f => new { f.Metodo, f.Prefijo, f.Status, f.Cuerpo, f.Veces }).ToList(),
        peticiones = e.Peticiones.ToList(),
    };
}
