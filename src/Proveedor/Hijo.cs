/*
 * Immutable value-equality record describing one child entry, file or folder.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Documento and Carpeta are nullable, so either may be absent.
/// </summary>
public sealed record Hijo(string Nombre, bool EsCarpeta, long Tamano,
    DateTime Modificado, bool SoloLectura, DocumentoSync? Documento,
    CarpetaSync? Carpeta);
