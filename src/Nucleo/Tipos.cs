using System.Text.Json.Serialization;

namespace QuadeNia.Nucleo;

/// <summary>
/// Respuesta del listado del árbol. El listado se sirve
/// partido en páginas: <c>hayMas</c> indica que queda respuesta.
/// </summary>
public sealed class RespuestaArbol
{
    [JsonPropertyName("success")]  public bool Success { get; set; }
    [JsonPropertyName("total")]    public int Total { get; set; }
    /// <summary>
    /// Nullable like HayMas: absent means null, not 0 or false.
    /// </summary>
    [JsonPropertyName("offset")]   public int? Offset { get; set; }
    [JsonPropertyName("hayMas")]   public bool? HayMas { get; set; }
    /// <summary>
    /// Never null when the field is missing: it starts as an empty list.
    /// </summary>
    [JsonPropertyName("expedientes")] public List<ExpedienteSync> Expedientes { get; set; } = [];
}

public sealed class ExpedienteSync
{
    [JsonPropertyName("radicado")] public int Radicado { get; set; }
    [JsonPropertyName("nombre")]   public string Nombre { get; set; } = "";
    /// <summary>
    /// Nullable here, unlike ExpedienteListado.Sistema, which defaults to "elvinex".
    /// </summary>
    [JsonPropertyName("sistema")]  public string? Sistema { get; set; }
}

/// <summary>
/// Documentos de un expediente concreto o del caudal personal. Respuesta común para la
/// ruta por expediente y la agregación.
/// </summary>
public sealed class RespuestaDocumentos
{
    [JsonPropertyName("success")]    public bool Success { get; set; }
    [JsonPropertyName("radicado")]   public int? Radicado { get; set; }
    [JsonPropertyName("nombre")]     public string? Nombre { get; set; }
    [JsonPropertyName("sistema")]    public string? Sistema { get; set; }

    /// <summary>Secciones del sistema.</summary>
    [JsonPropertyName("secciones")]  public List<string>? Secciones { get; set; }

    /// <summary>Subcarpetas del expediente por identificador, con su padre.</summary>
    [JsonPropertyName("carpetas")]   public List<CarpetaSync>? Carpetas { get; set; }
    [JsonPropertyName("documentos")] public List<DocumentoSync> Documentos { get; set; } = [];
}

public sealed class CarpetaSync
{
    /// <summary>
    /// Identidad estable: sobrevive a renombrados.
    /// </summary>
    [JsonPropertyName("id")]          public int Id { get; set; }
    /// <summary>Nombre de la carpeta.</summary>
    [JsonPropertyName("nombre")]      public string Nombre { get; set; } = "";
    [JsonPropertyName("ruta")]        public string? Ruta { get; set; }
    [JsonPropertyName("rutaPadre")]   public string? RutaPadre { get; set; }
    /// <summary>
    /// Null means the folder hangs from the top of its container. Arbol compares it directly with
    /// the parent id, so null matches a top-level listing.
    /// </summary>
    [JsonPropertyName("parentId")]    public int? ParentId { get; set; }
    /// <summary>
    /// Both timestamps may be absent. Arbol shows a folder with no update time as now.
    /// </summary>
    [JsonPropertyName("createdAt")]   public DateTime? CreadoEn { get; set; }
    [JsonPropertyName("updatedAt")]   public DateTime? ActualizadoEn { get; set; }

    /// <summary>Null si pertenece al caudal personal; si no, el expediente.</summary>
    [JsonPropertyName("radicado")]    public int? Radicado { get; set; }
    /// <summary>Las carpetas borradas siguen en la respuesta, marcadas.</summary>
    [JsonPropertyName("eliminado")]   public bool Eliminado { get; set; }
}

public sealed class DocumentoSync
{
    [JsonPropertyName("id")]          public int Id { get; set; }
    [JsonPropertyName("nombre")]      public string Nombre { get; set; } = "";
    /// <summary>
    /// Arbol shows a missing size as 0 bytes.
    /// </summary>
    [JsonPropertyName("tamano")]      public long? Tamano { get; set; }
    /// <summary>
    /// Not nullable: if the field is absent it becomes DateTime's default value.
    /// </summary>
    [JsonPropertyName("updatedAt")]   public DateTime ActualizadoEn { get; set; }

    /// <summary>Null si pertenece al caudal personal; si no, el expediente.</summary>
    [JsonPropertyName("radicado")]    public int? Radicado { get; set; }
    /// <summary>
    /// Arbol treats null and 0 alike as "at the top of the section".
    /// </summary>
    [JsonPropertyName("carpetaId")]   public int? CarpetaId { get; set; }
    /// <summary>
    /// Arbol treats a missing section as "documentos" when deciding whether the document is
    /// read-only.
    /// </summary>
    [JsonPropertyName("seccion")]     public string? Seccion { get; set; }
    /// <summary>"expediente" o "personal".</summary>
    [JsonPropertyName("contenedor")]  public string? Contenedor { get; set; }
    [JsonPropertyName("mimeType")]    public string? MimeType { get; set; }
    [JsonPropertyName("version")]     public int? Version { get; set; }
    /// <summary>Los documentos borrados siguen en la respuesta, marcados.</summary>
    [JsonPropertyName("eliminado")]   public bool Eliminado { get; set; }
}
