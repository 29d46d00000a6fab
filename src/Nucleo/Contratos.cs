/*
 * Plain data contracts for the server's JSON replies, mapped to the wire by `JsonPropertyName`
 * names through System.Text.Json. A listing reply carries the user's root (active systems and
 * shared subfolders), the expedientes with the sections that hold documents, folders and
 * documents, plus `HayMas`/`Cursor` for the next page and `CursorCambios` to start asking for
 * changes. A changes reply returns the changed documents and folders with a new cursor and,
 * optionally, content fingerprints of the expediente list. The other replies cover the wait call,
 * the shared-folder listings and the contents under one path of a shared folder.
 */
using System.Text.Json.Serialization;

namespace QuadeNia.Nucleo;

// Contratos de la API del servidor.

public sealed class ExpedienteListado
{
    [JsonPropertyName("radicado")] public int Radicado { get; set; }
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
    /// <summary>
    /// When the JSON omits this field, the initializer value "elvinex" stays, so a missing system
    /// reads as elvinex.
    /// </summary>
    [JsonPropertyName("sistema")] public string Sistema { get; set; } = "elvinex";
    // Carpetas del expediente que contienen algún documento, rutas del expediente
    // separadas por "/".
    [JsonPropertyName("secciones")] public List<string> Secciones { get; set; } = new();
}

public sealed class RaizListado
{
    // Sistemas cuyo contenedor está activado para este usuario.
    [JsonPropertyName("sistemas")] public List<string> Sistemas { get; set; } = new();
    // Subcarpetas compartidas con el usuario.
    [JsonPropertyName("compartidas")] public List<CompartidaSync> Compartidas { get; set; } = new();
}

public sealed class RespuestaListado
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// Nullable so a reply without a version can be told apart from version 0.
    /// </summary>
    [JsonPropertyName("version")] public int? Version { get; set; }
    [JsonPropertyName("raiz")] public RaizListado? Raiz { get; set; }
    [JsonPropertyName("expedientes")] public List<ExpedienteListado> Expedientes { get; set; } = new();
    [JsonPropertyName("carpetas")] public List<CarpetaSync> Carpetas { get; set; } = new();
    [JsonPropertyName("totalDocumentos")] public int? TotalDocumentos { get; set; }
    [JsonPropertyName("documentos")] public List<DocumentoSync> Documentos { get; set; } = new();
    /// <summary>
    /// When true, `Cursor` names the next page to request.
    /// </summary>
    [JsonPropertyName("hayMas")] public bool HayMas { get; set; }
    [JsonPropertyName("cursor")] public string? Cursor { get; set; }
    /// <summary>
    /// Non-null with an empty default, so a reply that lacks it yields "" rather than null.
    /// </summary>
    [JsonPropertyName("cursorCambios")] public string CursorCambios { get; set; } = "";
}

public sealed class RespuestaCambios
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("cambios")] public List<DocumentoSync> Cambios { get; set; } = new();
    /// <summary>
    /// Nullable, unlike `Cambios`, so an absent list stays distinguishable from an empty one.
    /// </summary>
    [JsonPropertyName("carpetasCambios")] public List<CarpetaSync>? CarpetasCambios { get; set; }
    [JsonPropertyName("hayMas")] public bool? HayMas { get; set; }
    [JsonPropertyName("cursor")] public string Cursor { get; set; } = "";
    /// <summary>
    /// Optional fingerprints of the expediente list, which let the client detect list changes from
    /// the changes call.
    /// </summary>
    [JsonPropertyName("expedientes")] public HuellasExpedientesSync? Expedientes { get; set; }
}

public sealed class HuellasExpedientesSync
{
    /// <summary>
    /// Comparable with `HuellaExpedientes.Algoritmo` (currently 1), whose `De` produces 32
    /// lowercase hex characters.
    /// </summary>
    [JsonPropertyName("algoritmo")] public int Algoritmo { get; set; }
    [JsonPropertyName("huellas")]
    public Dictionary<string, string> Huellas { get; set; } = new();
}

public sealed class RespuestaEspera
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("despertar")] public bool Despertar { get; set; }
    [JsonPropertyName("en")] public long En { get; set; }
    [JsonPropertyName("motivo")] public string? Motivo { get; set; }
}

// Hijo directo de una subcarpeta compartida, con su nombre y su ruta.
public sealed class SubcarpetaCompartida
{
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
    [JsonPropertyName("ruta")] public string Ruta { get; set; } = "";
}

// Lo que cuelga justo bajo la ruta pedida de una compartida.
public sealed class RespuestaContenidoCompartida
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// Flags the listed content as read-only for this user.
    /// </summary>
    [JsonPropertyName("soloLectura")] public bool SoloLectura { get; set; }
    [JsonPropertyName("ruta")] public string? Ruta { get; set; }
    /// <summary>
    /// Nullable: null means the reply carried no folder list, which is not the same as an empty
    /// one.
    /// </summary>
    [JsonPropertyName("carpetas")] public List<SubcarpetaCompartida>? Carpetas { get; set; }
    [JsonPropertyName("documentos")] public List<DocumentoSync> Documentos { get; set; } = new();
    [JsonPropertyName("hayMas")] public bool? HayMas { get; set; }
}

// Subcarpeta compartida con el usuario.
public sealed class CompartidaSync
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
}

public sealed class RespuestaCompartidas
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("compartidas")] public List<CompartidaSync> Compartidas { get; set; } = new();
}
