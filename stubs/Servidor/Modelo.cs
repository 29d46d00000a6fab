// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Text.Json.Serialization;

namespace Servidor;

// MARK: lo que se guarda en memoria (y se siembra desde datos.json)

public sealed class Usuario
{
    public string Correo { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Despacho { get; set; } = "demo";
    public bool Drive { get; set; }
    public bool Reclamaciones { get; set; }
}

public sealed class Expediente
{
    public int Radicado { get; set; }
    public string Nombre { get; set; } = "";
    public string Sistema { get; set; } = "elvinex";
    public List<string> Secciones { get; set; } = [];
}

/// <summary>Lo que entra en el registro de cambios: carpetas y documentos.</summary>
public abstract class Elemento
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public bool Eliminado { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>Número de secuencia del último cambio; 0 = sembrado.</summary>
    public long Seq { get; set; }
    /// <summary>Instante del último cambio.</summary>
    public DateTime Cambiado { get; set; }
}

/// <summary>Carpeta de un expediente (radicado, en la sección de documentos) o personal (usuario).</summary>
public sealed class Carpeta : Elemento
{
    public int? ParentId { get; set; }
    public int? Radicado { get; set; }
    public string? Usuario { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class Documento : Elemento
{
    public int? Radicado { get; set; }
    public int? CarpetaId { get; set; }
    public string? Seccion { get; set; }
    /// <summary>Dueño de un documento personal.</summary>
    public string? Usuario { get; set; }
    /// <summary>Compartida que lo contiene, con su ruta posix dentro de ella ("" o "Modelos/").</summary>
    public int? CompartidaId { get; set; }
    public string? Ruta { get; set; }
    public string? MimeType { get; set; }
    public int Version { get; set; } = 1;
    /// <summary>Su contenido no se puede dar: el GET responde 500.</summary>
    public bool Falla { get; set; }
    /// <summary>Texto del contenido en datos.json; en memoria (y en SERVIDOR_ESTADO) va en <see cref="Bytes"/>.</summary>
    public string? Contenido { get; set; }
    public byte[] Bytes { get; set; } = [];

    [JsonIgnore]
    public string Contenedor => CompartidaId is not null ? "compartida" : Radicado is not null ? "expediente" : "personal";
}

public sealed class Compartida
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public List<string> Usuarios { get; set; } = [];
    /// <summary>Subcarpetas, rutas posix con '/' final ("Modelos/").</summary>
    public List<string> Carpetas { get; set; } = [];
}

/// <summary>El archivo de semilla.</summary>
public sealed class Datos
{
    public List<string> Despachos { get; set; } = [];
    public List<Usuario> Usuarios { get; set; } = [];
    public List<Expediente> Expedientes { get; set; } = [];
    public List<Carpeta> Carpetas { get; set; } = [];
    public List<Documento> Documentos { get; set; } = [];
    public List<Compartida> Compartidas { get; set; } = [];
}

/// <summary>Lo que queda en SERVIDOR_ESTADO entre arranques: los datos como están y la secuencia.</summary>
public sealed record Guardado(Datos Datos, long Secuencia);

/// <summary>Subida directa en curso: iniciar → PUT al almacén → confirmar.</summary>
public sealed class Subida
{
    public int Id { get; set; }
    public string Usuario { get; set; } = "";
    public string Nombre { get; set; } = "";
    public long Tamano { get; set; }
    public string? ContentType { get; set; }
    public string Md5 { get; set; } = "";
    public string? Clave { get; set; }
    public int? Radicado { get; set; }
    /// <summary>Documento del que es nueva versión (subida de edición).</summary>
    public int? EdicionDe { get; set; }
    public byte[]? Bytes { get; set; }
    public int? DocumentoId { get; set; }
}

public sealed record Cambio(long Seq, DateTime En, string Que);

public sealed class Fallo
{
    public string? Metodo { get; set; }
    public string Prefijo { get; set; } = "/";
    public int Status { get; set; } = 500;
    public string? Cuerpo { get; set; }
    public int Veces { get; set; } = 1;
}

/// <summary>Negativa con el <c>{code, message}</c> que lee el cliente.</summary>
public sealed class Rechazo(int status, string codigo, string mensaje) : Exception(mensaje)
{
    public int Status { get; } = status;
    public string Codigo { get; } = codigo;
}

// MARK: formas JSON de la API (camelCase por las opciones web)

public sealed record DocumentoSync(int Id, string Nombre, long? Tamano, DateTime UpdatedAt, int? Radicado, int? CarpetaId,
    string? Seccion, string Contenedor, string? MimeType, int? Version, bool Eliminado);

public sealed record CarpetaSync(int Id, string Nombre, string? Ruta, string? RutaPadre, int? ParentId,
    DateTime? CreatedAt, DateTime? UpdatedAt, int? Radicado, bool Eliminado);

public sealed record CompartidaSync(int Id, string Nombre);

public sealed record ExpedienteSync(int Radicado, string Nombre, string Sistema);

public sealed record ExpedienteListado(int Radicado, string Nombre, string Sistema, List<string>? Secciones);
