namespace QuadeNia.Nucleo;

/// <summary>
/// Any other name, or a null one, falls back on the radicado. For example, 150000 is Reclamacion
/// and 200000 is Elvinex. Slug maps everything that is not Reclamacion to "elvinex".
/// </summary>
public static class Sistemas
{
    // El sistema va por el nombre; el radicado solo se mira cuando el nombre no dice nada.
    public static Sistema De(string nombre, int radicado) =>
        nombre?.ToLowerInvariant() switch
        {
            "reclamacion" => Sistema.Reclamacion,
            "elvinex" => Sistema.Elvinex,
            _ => radicado is >= 100000 and <= 199999 ? Sistema.Reclamacion : Sistema.Elvinex,
        };

    // Slug en el servidor
    public static string Slug(this Sistema s) => s == Sistema.Reclamacion ? "reclamacion" : "elvinex";

    // Carpeta de este sistema.
    public static string NombreCarpeta(this Sistema s) =>
        s == Sistema.Reclamacion ? "4. Reclamaciones" : "2. Procesos judiciales";
}

// Nombre de carpeta de cada sección conocida.
public static class Secciones
{
    /// <summary>
    /// Matching is case-sensitive. EsSoloLectura checks the prefix, so it covers all three
    /// actuaciones sections.
    /// </summary>
    public static string NombreCarpeta(string seccion) => seccion switch
    {
        "documentos" => "1. Documentos",
        "actuaciones" => "2. Actuaciones",
        "actuaciones-judiciales" => "2. Actuaciones Judiciales",
        "actuaciones-prejudiciales" => "3. Actuaciones Prejudiciales",
        _ => seccion, // otras carpetas: nombre tal como viene
    };

    // Las secciones de actuaciones son de solo lectura.
    public static bool EsSoloLectura(string seccion) => seccion.StartsWith("actuaciones");
}
