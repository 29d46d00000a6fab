using System.Collections.Concurrent;
using System.Net;
using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Construye perezosamente las carpetas visibles en el Explorador:
/// "1. Mis documentos" → sistemas presentes → expedientes → secciones → archivos,
/// además de las carpetas compartidas. Se navega por niveles y se indexan las rutas
/// conocidas de documentos y carpetas.
/// </summary>
public static class Arbol
{
    public const string NomMisDocs = "1. Mis documentos";
    public const string NomCompartidas = "3. Carpetas compartidas";

    /// <summary>
    /// Renombres autorizados: ruta de origen → ruta de destino esperada.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> RenombresRaizAutorizados =
        new(StringComparer.OrdinalIgnoreCase);

    public static void PermitirRenombreRaiz(string viejo, string nuevo) => RenombresRaizAutorizados[viejo] = nuevo;

    public static void RetirarPermisoRenombreRaiz(string viejo) => RenombresRaizAutorizados.TryRemove(viejo, out _);

    /// <summary>
    /// Allowed only if the destination matches the expected one, ignoring case.
    /// </summary>
    public static bool EsRenombreRaizAutorizado(string origen, string destino)
        => RenombresRaizAutorizados.TryGetValue(origen, out var esperado)
           && string.Equals(esperado, destino, StringComparison.OrdinalIgnoreCase);

    public static void PermitirRenombrePropio(string origenRel, string destinoRel) =>
        RenombresRaizAutorizados[origenRel] = destinoRel;

    public static void RetirarPermisoRenombrePropio(string origenRel) =>
        RenombresRaizAutorizados.TryRemove(origenRel, out _);

    // Documentos y carpetas indexados por ruta: la API de subidas necesita el id real.
    private static readonly ConcurrentDictionary<string, DocumentoSync> DocsPorRuta = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, CarpetaSync> CarpetasPorRuta = new(StringComparer.OrdinalIgnoreCase);

    // Listado completo del árbol: mientras está vigente, cada expediente se resuelve por él.
    public static readonly ArbolListado Listado = new();

    // Rutas virtuales de carpetas compartidas → ruta real del servidor (carpeta_ruta).
    private static readonly ConcurrentDictionary<string, string> RutasCompartidas = new(StringComparer.OrdinalIgnoreCase);

    // Rutas en baja mientras dura el movimiento.
    private static readonly ConcurrentDictionary<string, byte> EnBaja = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// How long a folder listing waits for a full listing already under way before it goes on.
    /// </summary>
    private static readonly TimeSpan EsperaListado = TimeSpan.FromSeconds(90);

    /// <summary>Vacía toda la caché.</summary>
    public static void Limpiar()
    {
        DocsPorRuta.Clear();
        CarpetasPorRuta.Clear();
        Listado.Limpiar();
        RutasCompartidas.Clear();
    }

    public static async Task SincronizarListado()
    {
        if (await Listado.Sincronizar(new ApiCliente()))
            Registro.Info($"Listado completo: {Listado.LlamadasDelUltimoListado} llamadas, " +
                $"{Listado.Documentos} documentos, {Listado.Expedientes} expedientes");
        else if (Listado.ListadoNoDisponible)
            Registro.Info("Listado completo: el servidor no lo ofrece (404); se sigue por expediente");
        else
            Registro.Error($"Listado completo fallido tras {Listado.LlamadasDelUltimoListado} llamadas: " +
                $"{Listado.UltimoError?.Message}; se sigue por expediente");
    }

    /// <summary>
    /// Olvida el índice interno bajo un prefijo (p. ej. tras borrar o renombrar una carpeta).
    /// Solo afecta al interior, no al nodo con ese prefijo exacto.
    /// </summary>
    public static void OlvidarBajo(string prefijo)
    {
        // Appending "\\" keeps "A\\B" from matching "A\\BC". Folders are left indexed here.
        foreach (string k in DocsPorRuta.Keys.Where(k => k.StartsWith(prefijo + "\\", StringComparison.OrdinalIgnoreCase)).ToArray())
            DocsPorRuta.TryRemove(k, out _);
        foreach (string k in RutasCompartidas.Keys.Where(k => k.StartsWith(prefijo + "\\", StringComparison.OrdinalIgnoreCase)).ToArray())
            RutasCompartidas.TryRemove(k, out _);
    }

    public static void OlvidarTodoBajo(string prefijo)
    {
        OlvidarBajo(prefijo);
        // Unlike OlvidarBajo, this also drops the folder at the exact prefix.
        foreach (string k in CarpetasPorRuta.Keys.Where(k =>
            k.Equals(prefijo, StringComparison.OrdinalIgnoreCase)
            || k.StartsWith(prefijo + "\\", StringComparison.OrdinalIgnoreCase)).ToArray())
            CarpetasPorRuta.TryRemove(k, out _);
    }

    public static DocumentoSync? DocumentoDeRuta(string relativo) =>
        DocsPorRuta.TryGetValue(relativo, out DocumentoSync? d) ? d : null;

    public static CarpetaSync? CarpetaDeRuta(string relativo) =>
        CarpetasPorRuta.TryGetValue(relativo, out CarpetaSync? c) ? c : null;

    /// <summary>Rutas actuales bajo las que está indexado un documento.</summary>
    public static IEnumerable<string> RutasDeDocumento(int id) =>
        DocsPorRuta.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToArray();

    public static IEnumerable<string> RutasDeCarpeta(int id) =>
        CarpetasPorRuta.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToArray();

    /// <summary>
    /// Zonas que la sync no toca: la raíz, las carpetas compartidas y las secciones
    /// de Actuaciones dentro de un expediente.
    /// </summary>
    public static bool EsZonaVetada(string relativo)
    {
        string[] partes = relativo.Split('\\');
        // The root arrives as "", which Split turns into a single empty part.
        if (partes.Length == 0 || partes[0].Length == 0) return true;
        if (partes[0] == NomCompartidas) return true;
        // partes[2] is the section folder of an expediente. Any section whose name contains
        // "Actuaciones" is excluded.
        if (partes.Length >= 3 && SistemaDeNombre(partes[0]) is not null
            && partes[2].Contains("Actuaciones", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Área donde el Explorador acepta escritura: el interior de Mis documentos y el
    /// interior de la sección de documentos de un expediente.
    /// </summary>
    public static bool EsAreaEscribible(string relativo)
    {
        string[] partes = relativo.Split('\\');
        // The interior only. "1. Mis documentos" itself needs a second part.
        if (partes.Length >= 2 && partes[0] == NomMisDocs) return true;
        // Four parts: system, expediente, section, and something inside the section.
        if (partes.Length >= 4 && SistemaDeNombre(partes[0]) is not null)
            return partes[2] == Secciones.NombreCarpeta("documentos");
        return false;
    }

    /// <summary>
    /// Mover/renombrar es solo entre carpetas del mismo contenedor: dentro de Mis
    /// documentos, o con los dos primeros niveles iguales en el resto.
    /// </summary>
    public static bool MismoContenedor(string a, string b)
    {
        string[] pa = a.Split('\\'), pb = b.Split('\\');
        // Example: "S\\100 A\\x" and "S\\200 B\\y" share the first part but differ in the second,
        // so false.
        if (pa.Length == 0 || pb.Length == 0 || pa[0] != pb[0]) return false;
        if (pa[0] == NomMisDocs) return true;
        return pa.Length > 1 && pb.Length > 1 && pa[1] == pb[1];
    }

    public static void IndexarDoc(string relativo, DocumentoSync d) => DocsPorRuta[relativo] = d;

    public static void OlvidarDoc(string relativo) => DocsPorRuta.TryRemove(relativo, out _);

    public static void IndexarCarpeta(string relativo, CarpetaSync c) => CarpetasPorRuta[relativo] = c;

    public static void OlvidarCarpeta(string relativo) => CarpetasPorRuta.TryRemove(relativo, out _);

    /// <summary>Documentos conocidos (ruta → documento).</summary>
    public static IEnumerable<KeyValuePair<string, DocumentoSync>> DocsIndexados() => DocsPorRuta.ToArray();

    /// <summary>
    /// Reindexa todo lo que está bajo el prefijo (documentos y carpetas, renombre en bloque).
    /// </summary>
    public static void ReindexarPrefijo(string viejo, string nuevo)
    {
        // Snapshots are taken before removing keys. Example: old "A\\B", key "A\\B\\c.txt" becomes
        // "A\\Z\\c.txt" for new "A\\Z".
        foreach (var kv in DocsPorRuta.ToArray())
            if (kv.Key.StartsWith(viejo + "\\", StringComparison.OrdinalIgnoreCase))
            {
                DocsPorRuta.TryRemove(kv.Key, out _);
                // The rest of the key keeps its own casing; only the prefix is replaced.
                DocsPorRuta[nuevo + kv.Key[viejo.Length..]] = kv.Value;
            }
        foreach (var kv in CarpetasPorRuta.ToArray())
            if (kv.Key.Equals(viejo, StringComparison.OrdinalIgnoreCase)
                || kv.Key.StartsWith(viejo + "\\", StringComparison.OrdinalIgnoreCase))
            {
                CarpetasPorRuta.TryRemove(kv.Key, out _);
                CarpetasPorRuta[nuevo + kv.Key[viejo.Length..]] = kv.Value;
            }
    }

    /// <summary>Ruta normalizada expresada relativa a la raíz del árbol.</summary>
    public static string RelativoAlRoot(string normalizado)
    {
        // [2..] drops the drive letter and colon, so the root compares with paths that carry no
        // drive. Example: root "C:\\R" and input "\\R\\1. Mis documentos\\a" give "1. Mis
        // documentos\\a".
        string root = SyncRoot.RutaLocal[2..];
        string rel = normalizado.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? normalizado[root.Length..] : normalizado;
        return rel.Trim('\\');
    }

    /// <summary>Marca una carpeta como en movimiento: el árbol deja de listar su contenido.</summary>
    public static void MarcarEnBaja(string relativo) => EnBaja[relativo] = 1;
    public static void QuitarEnBaja(string relativo) => EnBaja.TryRemove(relativo, out _);

    /// <summary>
    /// A path counts as moving if it is a marked folder or lies under one.
    /// </summary>
    private static bool EstaEnBaja(string relativo) => !EnBaja.IsEmpty && EnBaja.Keys
        .Any(k => relativo.Equals(k, StringComparison.OrdinalIgnoreCase)
               || relativo.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>Hijos de la carpeta con la ruta relativa dada (vacía = raíz).</summary>
    public static async Task<List<Hijo>> HijosDe(string relativo)
    {
        // A folder that is moving lists nothing until QuitarEnBaja.
        if (EstaEnBaja(relativo)) return [];
        var api = new ApiCliente();
        string[] partes = relativo.Length == 0 ? [] : relativo.Split('\\');

        if (partes.Length == 0) // raíz
        {
            var ra = await api.Compartidas();
            bool hayCompartidas = ra.Compartidas.Count > 0;
            // The claims system appears unless the server answers 403. Any other error propagates.
            bool hayReclamaciones = true;
            try { await api.Arbol(Sistema.Reclamacion); }
            catch (ApiException e) when (e.Status == HttpStatusCode.Forbidden) { hayReclamaciones = false; }
            return RaizCompartidas.NombresRaiz(hayCompartidas, hayReclamaciones)
                .Select(n => CarpetaFija(n, n == NomCompartidas)).ToList();
        }
        if (partes.Length == 1 && SistemaDeNombre(partes[0]) is { } sis)
        {
            var exps = await api.ArbolCompleto(sis);
            return exps.Select(e =>
                    CarpetaFija($"{e.Radicado} {Sanear(e.Nombre)}".Trim(), false))
                .ToList();
        }
        if (partes[0] == NomMisDocs)
        {
            var datos = await MisDocs(api);
            if (partes.Length == 1) return await ContenedorDeDocs(relativo, datos, null, null);
            // Una carpeta que el servidor ya no tiene no lista nada: sin su id caería a la raíz.
            return await CarpetaIndexada(relativo) is { } carpeta ? await ContenedorDeDocs(relativo, datos, null, carpeta.Id) : [];
        }
        if (partes[0] == NomCompartidas) // compartidas
        {
            var lista = (await api.Compartidas()).Compartidas;
            if (partes.Length == 1)
                return lista.Select(c => CarpetaFija(Sanear(c.Nombre), true)).ToList();
            var sharing = lista.FirstOrDefault(c =>
                Sanear(c.Nombre).Equals(partes[1], StringComparison.OrdinalIgnoreCase));
            if (sharing is null) return [];
            // Level two is the share's root (""). Deeper levels use the server path recorded when
            // the parent was listed, and otherwise rebuild it from the local names.
            string ruta = partes.Length == 2
                ? ""
                : RutasCompartidas.TryGetValue(relativo, out string? conocida)
                    ? conocida
                    : RaizCompartidas.RutaServidor(partes.Skip(2));
            var r = await api.ContenidoCompartidaCompleto(sharing.Id, ruta);
            var hijos = new List<Hijo>();
            foreach (var sub in r.Carpetas ?? [])
            {
                // The server path is stored so the next level does not depend on the sanitized
                // local name.
                RutasCompartidas[relativo + "\\" + Sanear(sub.Nombre)] = sub.Ruta;
                hijos.Add(CarpetaFija(Sanear(sub.Nombre), true));
            }
            hijos.AddRange(r.Documentos.Select(d => HijoDoc(relativo, d, true)));
            return hijos;
        }
        if (SistemaDeNombre(partes[0]) is { } s && partes.Length >= 2)
        {
            if (RadicadoDeNombre(partes[1]) is not { } rad) return []; // carpeta sin radicado: nada que listar.
            var datos = await Expediente(api, rad);
            if (partes.Length == 2)
                return (datos.Secciones ?? ["documentos"])
                    .Select(c => CarpetaFija(Secciones.NombreCarpeta(c), Secciones.EsSoloLectura(c))).ToList();
            string? seccion = (datos.Secciones ?? ["documentos"]).FirstOrDefault(c =>
                Secciones.NombreCarpeta(c).Equals(partes[2], StringComparison.OrdinalIgnoreCase));
            if (seccion is null) return [];
            if (partes.Length == 3) return await ContenedorDeDocs(relativo, datos, seccion, null);
            return await CarpetaIndexada(relativo) is { } carpeta ? await ContenedorDeDocs(relativo, datos, seccion, carpeta.Id) : [];
        }
        return [];
    }

    /// <summary>
    /// Carpetas y documentos de un contenedor cuyo padre es la carpeta dada.
    /// Las carpetas solo se listan en la sección de documentos o fuera de un expediente.
    /// </summary>
    private static async Task<List<Hijo>> ContenedorDeDocs(
        string rutaBase, RespuestaDocumentos datos, string? seccion, int? carpetaPadreId)
    {
        var hijos = new List<Hijo>();
        if (seccion is null || seccion == "documentos")
        {
            foreach (var c in datos.Carpetas ?? [])
            {
                // Only direct children of the requested folder; null matches null at the top
                // level.
                if (c.ParentId != carpetaPadreId) continue;
                string rutaCarpeta = $"{rutaBase}\\{Sanear(c.Nombre)}";
                // Listing is what fills the folder index that CarpetaIndexada and uploads rely on.
                CarpetasPorRuta[rutaCarpeta] = c;
                hijos.Add(new Hijo(Sanear(c.Nombre), true, 0, c.ActualizadoEn ?? DateTime.UtcNow, false, null, c));
            }
        }
        foreach (var d in datos.Documentos)
        {
            if (seccion is not null && d.Seccion != seccion) continue;
            if ((d.CarpetaId ?? 0) != (carpetaPadreId ?? 0)) continue;
            hijos.Add(HijoDoc(rutaBase, d, Secciones.EsSoloLectura(d.Seccion ?? "documentos")));
        }
        return hijos;
    }

    private static Hijo HijoDoc(string rutaBase, DocumentoSync d, bool soloLectura)
    {
        // Indexed as a side effect. Two names that sanitize alike land on one key, and the last
        // one wins.
        DocsPorRuta[$"{rutaBase}\\{Sanear(d.Nombre)}"] = d;
        return new Hijo(Sanear(d.Nombre), false, d.Tamano ?? 0, d.ActualizadoEn, soloLectura, d, null);
    }

    /// <summary>Expediente: al listado completo si está vigente; si no, al GET por expediente.</summary>
    private static async Task<RespuestaDocumentos> Expediente(ApiCliente api, int radicado)
    {
        await Listado.EsperarListadoEnCurso(EsperaListado);
        return await Listado.Expediente(api, radicado);
    }

    /// <summary>Descarta el expediente del listado.</summary>
    public static void InvalidarExpediente(int radicado) => Listado.Olvidar(radicado);

    private static async Task<RespuestaDocumentos> MisDocs(ApiCliente api)
    {
        await Listado.EsperarListadoEnCurso(EsperaListado);
        return await Listado.Personales(api);
    }

    /// <summary>La carpeta del servidor con esa ruta. De otro arranque el índice está vacío: se lista su madre, ya poblada, para indexarla.</summary>
    private static async Task<CarpetaSync?> CarpetaIndexada(string relativo)
    {
        // Lists the parent to index this folder, recursing upward while ancestors are unindexed.
        // Callers pass at least two parts, so a backslash exists.
        if (CarpetaDeRuta(relativo) is null) await HijosDe(relativo[..relativo.LastIndexOf('\\')]);
        return CarpetaDeRuta(relativo);
    }

    private static Hijo CarpetaFija(string nombre, bool soloLectura = false) =>
        new(nombre, true, 0, DateTime.UtcNow, soloLectura, null, null);

    private static Sistema? SistemaDeNombre(string nombre)
    {
        // Exact, case-sensitive comparison with the folder names.
        if (nombre == Sistemas.NombreCarpeta(Sistema.Reclamacion)) return Sistema.Reclamacion;
        if (nombre == Sistemas.NombreCarpeta(Sistema.Elvinex)) return Sistema.Elvinex;
        return null;
    }

    public static int? RadicadoDeNombre(string carpeta)
    {
        int sep = carpeta.IndexOf(' ');
        // "123 Name" gives 123, "123" gives 123, and "Name" gives null.
        return int.TryParse(sep < 0 ? carpeta : carpeta[..sep], out int r) ? r : null;
    }

    public static string Sanear(string nombre)
    {
        char[] invalidos = Path.GetInvalidFileNameChars();
        // Invalid characters become '_'. Trailing spaces and dots are removed because Windows
        // drops them. Example: "a:b. " becomes "a_b".
        return new string(nombre.Select(c => invalidos.Contains(c) ? '_' : c).ToArray()).TrimEnd(' ', '.');
    }
}
