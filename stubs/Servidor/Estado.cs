// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Servidor;

/// <summary>
/// Estado en memoria: lo sembrado desde datos.json más lo que cambie mientras corre. Todo se
/// toca con <see cref="Cerrojo"/> tomado. Cada cambio lleva el siguiente número de secuencia.
/// Con un archivo de estado, arranca de él si existe y lo reescribe en cada cambio.
/// </summary>
public sealed class Estado
{
    public readonly object Cerrojo = new();
    private readonly string _rutaDatos;
    private readonly string? _rutaEstado;
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public List<string> Despachos { get; private set; } = [];
    public List<Usuario> Usuarios { get; private set; } = [];
    public List<Expediente> Expedientes { get; private set; } = [];
    public List<Carpeta> Carpetas { get; private set; } = [];
    public List<Documento> Documentos { get; private set; } = [];
    public List<Compartida> Compartidas { get; private set; } = [];
    public long Secuencia { get; private set; }
    public List<Cambio> Registro { get; } = [];
    public Dictionary<int, Subida> Subidas { get; } = [];
    /// <summary>usuario + clave de idempotencia → documento ya confirmado.</summary>
    public Dictionary<string, int> Confirmadas { get; } = [];
    public List<string> Reconciliados { get; } = [];
    public string? UltimoReconciliado { get; set; }
    public Queue<string> Peticiones { get; } = new();
    public List<Fallo> Fallos { get; } = [];
    private int _sigDoc, _sigCarpeta, _sigCompartida, _sigSubida;
    private TaskCompletionSource _senal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Estado(string rutaDatos, string? rutaEstado = null)
    {
        (_rutaDatos, _rutaEstado) = (rutaDatos, rutaEstado);
        if (File.Exists(rutaEstado))
        {
            var g = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(rutaEstado), Json)
                ?? throw new InvalidOperationException($"{rutaEstado} vacío");
            Poner(g.Datos);
            Secuencia = g.Secuencia;
            return;
        }
        if (rutaEstado is not null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rutaEstado))!);
        Sembrar();
        Secuencia = 1;
    }

    /// <summary>Vuelve a la semilla. La secuencia no retrocede: el reinicio es un cambio más.</summary>
    public void Reiniciar()
    {
        lock (Cerrojo)
        {
            Sembrar();
            Anotar("reinicio: vuelta a la semilla");
        }
    }

    private void Sembrar()
    {
        var d = JsonSerializer.Deserialize<Datos>(File.ReadAllText(_rutaDatos), Json)
            ?? throw new InvalidOperationException("datos.json vacío");
        foreach (var u in d.Usuarios) u.Correo = u.Correo.ToLowerInvariant();
        foreach (var c in d.Carpetas)
        {
            c.Usuario = c.Usuario?.ToLowerInvariant();
            c.UpdatedAt = c.UpdatedAt.ToUniversalTime();
            c.CreatedAt = c.CreatedAt == default ? c.UpdatedAt : c.CreatedAt.ToUniversalTime();
            c.Cambiado = c.UpdatedAt;
        }
        foreach (var x in d.Documentos)
        {
            x.Usuario = x.Usuario?.ToLowerInvariant();
            x.Bytes = Encoding.UTF8.GetBytes(x.Contenido ?? "");
            x.Contenido = null;
            x.UpdatedAt = x.UpdatedAt.ToUniversalTime();
            x.Cambiado = x.UpdatedAt;
            if (x.CompartidaId is not null) x.Ruta ??= "";
        }
        foreach (var c in d.Compartidas) c.Usuarios = c.Usuarios.Select(u => u.ToLowerInvariant()).ToList();
        Poner(d);
        Subidas.Clear(); Confirmadas.Clear(); Reconciliados.Clear(); Fallos.Clear();
        UltimoReconciliado = null;
    }

    /// <summary>Los datos en uso; cada contador de ids sigue del mayor (nada se quita de las listas).</summary>
    private void Poner(Datos d)
    {
        (Despachos, Usuarios, Expedientes, Carpetas, Documentos, Compartidas) =
            (d.Despachos, d.Usuarios, d.Expedientes, d.Carpetas, d.Documentos, d.Compartidas);
        _sigDoc = Documentos.Select(x => x.Id).DefaultIfEmpty(0).Max();
        _sigCarpeta = Carpetas.Select(x => x.Id).DefaultIfEmpty(0).Max();
        _sigCompartida = Compartidas.Select(x => x.Id).DefaultIfEmpty(0).Max();
    }

    // MARK: registro de cambios

    /// <summary>Anota un cambio con el siguiente número de secuencia y sella los elementos tocados.</summary>
    public long Anotar(string que, params IEnumerable<Elemento> tocados)
    {
        Secuencia++;
        var ahora = DateTime.UtcNow;
        foreach (var e in tocados) { e.Seq = Secuencia; e.Cambiado = ahora; }
        Registro.Add(new Cambio(Secuencia, ahora, que));
        if (Registro.Count > 500) Registro.RemoveAt(0);
        var vieja = _senal;
        _senal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        vieja.TrySetResult();
        Guardar();
        return Secuencia;
    }

    /// <summary>Reescribe el archivo de estado (si hay) entero, por uno temporal.</summary>
    private void Guardar()
    {
        if (_rutaEstado is null) return;
        var d = new Datos { Despachos = Despachos, Usuarios = Usuarios, Expedientes = Expedientes, Carpetas = Carpetas, Documentos = Documentos, Compartidas = Compartidas };
        File.WriteAllText(_rutaEstado + ".tmp", JsonSerializer.Serialize(new Guardado(d, Secuencia), Json));
        File.Move(_rutaEstado + ".tmp", _rutaEstado, true);
    }

    /// <summary>Espera larga: responde en cuanto la secuencia pase de <paramref name="desde"/>, o con un latido.</summary>
    public async Task<(bool Despertar, long En, string Motivo)> Esperar(long desde, TimeSpan latido, CancellationToken ct)
    {
        Task senal;
        lock (Cerrojo)
        {
            if (Secuencia > desde) return (true, Secuencia, "cambios");
            if (desde > Secuencia) return (true, Secuencia, "reinicio"); // marca de otro arranque
            senal = _senal.Task;
        }
        try { await Task.WhenAny(senal, Task.Delay(latido, ct)); } catch (OperationCanceledException) { }
        lock (Cerrojo) return Secuencia > desde ? (true, Secuencia, "cambios") : (false, Secuencia, "latido");
    }

    public void AnotarPeticion(string linea)
    {
        lock (Cerrojo)
        {
            Peticiones.Enqueue(linea);
            while (Peticiones.Count > 200) Peticiones.Dequeue();
        }
    }

    public Fallo? TomarFallo(string metodo, string ruta)
    {
        lock (Cerrojo)
        {
            var f = Fallos.FirstOrDefault(f => f.Veces > 0
                && (string.IsNullOrEmpty(f.Metodo) || f.Metodo == "*" || f.Metodo.Equals(metodo, StringComparison.OrdinalIgnoreCase))
                && ruta.StartsWith(f.Prefijo, StringComparison.Ordinal));
            if (f is null) return null;
            if (--f.Veces <= 0) Fallos.Remove(f);
            return f;
        }
    }

    // MARK: usuarios y visibilidad

    /// <summary>Basic correo:clave dentro del despacho: (usuario, 0) o (null, 401/403).</summary>
    public (Usuario?, int) Autenticar(string despacho, string? cabecera)
    {
        if (cabecera is null || !cabecera.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return (null, 401);
        string par;
        try { par = Encoding.UTF8.GetString(Convert.FromBase64String(cabecera[6..].Trim())); }
        catch (FormatException) { return (null, 401); }
        int i = par.IndexOf(':');
        if (i < 0) return (null, 401);
        string correo = par[..i].ToLowerInvariant(), clave = par[(i + 1)..];
        lock (Cerrojo)
        {
            var u = Usuarios.FirstOrDefault(u => u.Correo == correo && u.Despacho.Equals(despacho, StringComparison.OrdinalIgnoreCase));
            if (u is null || u.Clave != clave) return (null, 401);
            return u.Drive ? (u, 0) : (null, 403);
        }
    }

    public static List<string> SistemasDe(Usuario u) => u.Reclamaciones ? ["elvinex", "reclamacion"] : ["elvinex"];

    public Expediente? ExpedienteDe(int radicado) => Expedientes.FirstOrDefault(e => e.Radicado == radicado);

    /// <summary>El expediente si el usuario lo puede ver; si no, 404 o 403 (Reclamaciones).</summary>
    public Expediente ExpedienteVisible(Usuario u, int radicado)
    {
        var e = ExpedienteDe(radicado) ?? throw new Rechazo(404, "EXPEDIENTE_NO_ENCONTRADO", $"No existe el expediente {radicado}");
        if (!SistemasDe(u).Contains(e.Sistema))
            throw new Rechazo(403, "SIN_ACCESO_SISTEMA", $"Sin acceso a {e.Sistema}");
        return e;
    }

    public List<Expediente> ExpedientesVisibles(Usuario u, string? sistema = null) =>
        Expedientes.Where(e => SistemasDe(u).Contains(e.Sistema) && (sistema is null || e.Sistema == sistema))
            .OrderBy(e => e.Radicado).ToList();

    public List<Compartida> CompartidasDe(Usuario u) =>
        Compartidas.Where(c => c.Usuarios.Contains(u.Correo)).OrderBy(c => c.Id).ToList();

    public Documento DocumentoVisible(Usuario u, int id)
    {
        var d = Documentos.FirstOrDefault(d => d.Id == id && !d.Eliminado)
            ?? throw new Rechazo(404, "DOCUMENTO_NO_ENCONTRADO", $"No existe el documento {id}");
        if (d.CompartidaId is int c && !CompartidasDe(u).Any(x => x.Id == c)) throw NoDoc(id);
        if (d.Radicado is int r) ExpedienteVisible(u, r);
        if (d.Contenedor == "personal" && d.Usuario != u.Correo) throw NoDoc(id);
        return d;
    }

    private static Rechazo NoDoc(int id) => new(404, "DOCUMENTO_NO_ENCONTRADO", $"No existe el documento {id}");

    public Carpeta CarpetaVisible(Usuario u, int id)
    {
        var c = Carpetas.FirstOrDefault(c => c.Id == id && !c.Eliminado)
            ?? throw new Rechazo(404, "CARPETA_NO_ENCONTRADA", $"No existe la carpeta {id}");
        if (c.Radicado is int r) ExpedienteVisible(u, r);
        else if (c.Usuario != u.Correo) throw new Rechazo(404, "CARPETA_NO_ENCONTRADA", $"No existe la carpeta {id}");
        return c;
    }

    /// <summary>Compartidas y secciones de actuaciones son de solo lectura.</summary>
    public static void Escribible(Documento d)
    {
        if (d.CompartidaId is not null || (d.Seccion ?? "").StartsWith("actuaciones"))
            throw new Rechazo(403, "SOLO_LECTURA", $"«{d.Nombre}» es de solo lectura");
    }

    // MARK: formas de la API

    public DocumentoSync ASync(Documento d) => new(d.Id, d.Nombre, d.Bytes.LongLength, d.UpdatedAt, d.Radicado,
        d.CarpetaId, d.Seccion, d.Contenedor, d.MimeType, d.Version, d.Eliminado);

    public CarpetaSync ASync(Carpeta c)
    {
        var padre = c.ParentId is int p ? Carpetas.FirstOrDefault(x => x.Id == p) : null;
        return new(c.Id, c.Nombre, RutaDe(c), padre is null ? "" : RutaDe(padre), c.ParentId, c.CreatedAt, c.UpdatedAt, c.Radicado, c.Eliminado);
    }

    private string RutaDe(Carpeta c)
    {
        var nombres = new List<string>();
        for (Carpeta? x = c; x is not null && nombres.Count < 64; x = x.ParentId is int p ? Carpetas.FirstOrDefault(y => y.Id == p) : null)
            nombres.Insert(0, x.Nombre);
        return string.Join('/', nombres);
    }

    /// <summary>Huella de la lista de expedientes, la misma regla que HuellaExpedientes.De del cliente.</summary>
    public static string Huella(IEnumerable<Expediente> expedientes)
    {
        string texto = string.Join('\n', expedientes.OrderBy(e => e.Radicado)
            .Select(e => $"{e.Radicado}\t{(e.Sistema ?? "elvinex").ToLowerInvariant()}\t{e.Nombre}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant()[..32];
    }

    // MARK: operaciones (con el cerrojo tomado)

    public static string NombreValido(string? nombre)
    {
        nombre = nombre?.Trim();
        if (string.IsNullOrEmpty(nombre) || nombre.IndexOfAny(['/', '\\']) >= 0 || nombre is "." or "..")
            throw new Rechazo(400, "NOMBRE_INVALIDO", $"Nombre no válido: «{nombre}»");
        return nombre;
    }

    public Documento CrearDocumento(string? nombre, byte[] bytes, string? mime, int? radicado, string? seccion, int? carpetaId,
        string? usuario, int? compartidaId = null, string? ruta = null, string como = "alta")
    {
        var d = new Documento
        {
            Id = ++_sigDoc, Nombre = NombreValido(nombre), Bytes = bytes, MimeType = mime ?? Mime(nombre!),
            UpdatedAt = DateTime.UtcNow, Version = 1,
        };
        if (compartidaId is int cid)
        {
            var c = Compartidas.FirstOrDefault(x => x.Id == cid) ?? throw new Rechazo(404, "COMPARTIDA_NO_ENCONTRADA", $"No existe la compartida {cid}");
            d.CompartidaId = cid;
            d.Ruta = RutaCompartida(ruta);
            for (int i = d.Ruta.IndexOf('/'); i >= 0; i = d.Ruta.IndexOf('/', i + 1))
                if (!c.Carpetas.Contains(d.Ruta[..(i + 1)])) c.Carpetas.Add(d.Ruta[..(i + 1)]);
        }
        else Ubicar(d, radicado, seccion, carpetaId, usuario);
        Documentos.Add(d);
        Anotar($"{como} documento {d.Id} «{d.Nombre}»", d);
        return d;
    }

    public static string RutaCompartida(string? ruta)
    {
        ruta = (ruta ?? "").Trim().Trim('/');
        return ruta.Length == 0 ? "" : ruta + "/";
    }

    /// <summary>Pone el documento en una carpeta, en la raíz de una sección de un expediente, o en lo personal.</summary>
    private void Ubicar(Documento d, int? radicado, string? seccion, int? carpetaId, string? usuario)
    {
        if (carpetaId is int cid)
        {
            var c = Carpetas.FirstOrDefault(x => x.Id == cid && !x.Eliminado)
                ?? throw new Rechazo(400, "CARPETA_DESTINO_INVALIDA", $"No existe la carpeta {cid}");
            (d.Radicado, d.Usuario, d.CarpetaId, d.Seccion) = (c.Radicado, c.Usuario, c.Id, c.Radicado is null ? null : "documentos");
        }
        else if (radicado is int r)
        {
            var e = ExpedienteDe(r) ?? throw new Rechazo(404, "EXPEDIENTE_NO_ENCONTRADO", $"No existe el expediente {r}");
            seccion ??= "documentos";
            if (e.Secciones.Count > 0 && !e.Secciones.Contains(seccion)) throw new Rechazo(400, "SECCION_INVALIDA", $"El expediente {r} no tiene la sección {seccion}");
            (d.Radicado, d.Usuario, d.CarpetaId, d.Seccion) = (r, null, null, seccion);
        }
        else if (usuario is not null)
            (d.Radicado, d.Usuario, d.CarpetaId, d.Seccion) = (null, usuario.ToLowerInvariant(), null, null);
        else throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta el destino: carpetaId, radicado o usuario");
        d.CompartidaId = null;
        d.Ruta = null;
    }

    public void NuevaVersion(Documento d, byte[] bytes, string? mime)
    {
        d.Bytes = bytes;
        if (!string.IsNullOrEmpty(mime) && mime != "application/octet-stream") d.MimeType = mime;
        d.Version++;
        d.UpdatedAt = DateTime.UtcNow;
        Anotar($"versión {d.Version} del documento {d.Id}", d);
    }

    public void RenombrarDocumento(Documento d, string? nombre)
    {
        d.Nombre = NombreValido(nombre);
        d.UpdatedAt = DateTime.UtcNow;
        Anotar($"renombrado documento {d.Id} → «{d.Nombre}»", d);
    }

    public void MoverDocumento(Documento d, int? radicado, string? seccion, int? carpetaId, string? usuario)
    {
        Ubicar(d, radicado, seccion, carpetaId, usuario);
        d.UpdatedAt = DateTime.UtcNow;
        Anotar($"movido documento {d.Id}", d);
    }

    public void EliminarDocumento(Documento d)
    {
        d.Eliminado = true;
        d.UpdatedAt = DateTime.UtcNow;
        Anotar($"eliminado documento {d.Id}", d);
    }

    private IEnumerable<Carpeta> Hermanas(int? radicado, string? usuario, int? parentId) =>
        Carpetas.Where(c => !c.Eliminado && c.Radicado == radicado && c.Usuario == usuario && c.ParentId == parentId);

    /// <summary>Carpeta y todas las que cuelgan de ella.</summary>
    private List<Carpeta> Rama(Carpeta raiz)
    {
        var rama = new List<Carpeta> { raiz };
        for (int i = 0; i < rama.Count; i++)
            rama.AddRange(Carpetas.Where(c => !c.Eliminado && c.ParentId == rama[i].Id && !rama.Contains(c)).ToList());
        return rama;
    }

    public Carpeta CrearCarpeta(string? nombre, int? radicado, string? usuario, int? parentId)
    {
        nombre = NombreValido(nombre);
        if (radicado is int r && ExpedienteDe(r) is null) throw new Rechazo(404, "EXPEDIENTE_NO_ENCONTRADO", $"No existe el expediente {r}");
        if (radicado is not null) usuario = null;
        else if (usuario is null) throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta radicado o usuario");
        if (parentId is int p && !Carpetas.Any(c => c.Id == p && !c.Eliminado && c.Radicado == radicado && c.Usuario == usuario))
            throw new Rechazo(400, "CARPETA_PADRE_INVALIDA", $"La carpeta {p} no está en ese destino");
        if (Hermanas(radicado, usuario, parentId).Any(c => c.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            throw new Rechazo(409, "CARPETA_EXISTE", $"Ya hay una carpeta «{nombre}» en ese lugar");
        var ahora = DateTime.UtcNow;
        var nueva = new Carpeta { Id = ++_sigCarpeta, Nombre = nombre, Radicado = radicado, Usuario = usuario, ParentId = parentId, CreatedAt = ahora, UpdatedAt = ahora };
        Carpetas.Add(nueva);
        Anotar($"carpeta nueva {nueva.Id} «{nombre}»", nueva);
        return nueva;
    }

    public void RenombrarCarpeta(Carpeta c, string? nombre)
    {
        nombre = NombreValido(nombre);
        if (Hermanas(c.Radicado, c.Usuario, c.ParentId).Any(x => x != c && x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            throw new Rechazo(409, "CARPETA_EXISTE", $"Ya hay una carpeta «{nombre}» en ese lugar");
        c.Nombre = nombre;
        c.UpdatedAt = DateTime.UtcNow;
        Anotar($"renombrada carpeta {c.Id} → «{nombre}»", c);
    }

    /// <summary>Mueve la carpeta bajo <paramref name="parentId"/> (o a la raíz) del contenedor destino; si cambia
    /// de contenedor se lleva sus subcarpetas y documentos.</summary>
    public void MoverCarpeta(Carpeta c, int? parentId, int? radicado, string? usuario, string? nombre)
    {
        nombre = nombre is null ? c.Nombre : NombreValido(nombre);
        if (radicado is int r && ExpedienteDe(r) is null) throw new Rechazo(404, "EXPEDIENTE_NO_ENCONTRADO", $"No existe el expediente {r}");
        if (radicado is not null) usuario = null;
        else if (usuario is null) throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta el destino: expedienteRadicado o carpetaDestino");
        var rama = Rama(c);
        if (parentId is int p)
        {
            if (rama.Any(x => x.Id == p))
                throw new Rechazo(400, "MOVIMIENTO_CIRCULAR", "Una carpeta no puede moverse dentro de sí misma");
            if (!Carpetas.Any(x => x.Id == p && !x.Eliminado && x.Radicado == radicado && x.Usuario == usuario))
                throw new Rechazo(400, "CARPETA_DESTINO_INVALIDA", $"La carpeta {p} no está en ese destino");
        }
        if (Hermanas(radicado, usuario, parentId).Any(x => x != c && x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            throw new Rechazo(409, "CARPETA_EXISTE", $"Ya hay una carpeta «{nombre}» en ese lugar");
        var ahora = DateTime.UtcNow;
        var tocados = new List<Elemento>(rama);
        bool otroContenedor = c.Radicado != radicado || c.Usuario != usuario;
        (c.ParentId, c.Nombre, c.UpdatedAt) = (parentId, nombre, ahora);
        if (otroContenedor)
        {
            foreach (var x in rama) (x.Radicado, x.Usuario, x.UpdatedAt) = (radicado, usuario, ahora);
            var ids = rama.Select(x => x.Id).ToHashSet();
            foreach (var d in Documentos.Where(d => !d.Eliminado && d.CarpetaId is int k && ids.Contains(k)))
            {
                (d.Radicado, d.Usuario, d.Seccion, d.UpdatedAt) = (radicado, usuario, radicado is null ? null : "documentos", ahora);
                tocados.Add(d);
            }
        }
        else tocados = [c];
        Anotar($"movida carpeta {c.Id}", tocados);
    }

    /// <summary>Borra la carpeta con todo lo que tiene dentro (quedan como eliminados).</summary>
    public void EliminarCarpeta(Carpeta c)
    {
        var rama = Rama(c);
        var ids = rama.Select(x => x.Id).ToHashSet();
        var tocados = new List<Elemento>(rama);
        tocados.AddRange(Documentos.Where(d => !d.Eliminado && d.CarpetaId is int k && ids.Contains(k)));
        foreach (var e in tocados) { e.Eliminado = true; e.UpdatedAt = DateTime.UtcNow; }
        Anotar($"eliminada carpeta {c.Id}", tocados);
    }

    public Subida NuevaSubida(Subida s)
    {
        s.Id = ++_sigSubida;
        Subidas[s.Id] = s;
        return s;
    }

    public int NuevaCompartidaId() => ++_sigCompartida;

    public static string Mime(string nombre) => Path.GetExtension(nombre).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".txt" => "text/plain",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream",
    };
}
