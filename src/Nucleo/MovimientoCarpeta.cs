namespace QuadeNia.Nucleo;

public static class MovimientoCarpeta
{
    public enum Accion { Nada, Mover, Reubicar, Retirar }

    public readonly record struct Plan(Accion Accion, string? Destino);

    // `madreRel` es la ruta relativa de la madre; sin madre, la carpeta se retira.
    // Mover encima de una subcarpeta de sí misma no termina nunca. `mismoContenedor`
    // decide entre mover y reubicar.
    public static Plan PlanLocal(string rutaActual, string nombre, string? madreRel, Func<string, string, bool> mismoContenedor)
    {
        if (madreRel == null)
            return new(Accion.Retirar, null);

        // An empty madreRel puts the folder at the top level rather than under a mother.
        string rutaNueva = madreRel.Length == 0 ? nombre : $@"{madreRel}\{nombre}";
        // The comparison is ordinal and case-sensitive, so a rename that only changes case still
        // moves the folder.
        if (string.Equals(rutaNueva, rutaActual)) return new(Accion.Nada, null);
        if (rutaNueva.StartsWith(rutaActual + @"\", StringComparison.OrdinalIgnoreCase)) return new(Accion.Nada, null);

        return mismoContenedor(rutaActual, rutaNueva)
            ? new(Accion.Mover, rutaNueva)
            : new(Accion.Reubicar, rutaNueva);
    }

    public static Dictionary<string, object?> Cuerpo(int? radicado, int? carpetaId, string? nombreNuevo)
    {
        // carpetaId is always sent, even when null.
        var cuerpo = new Dictionary<string, object?> { ["carpetaId"] = carpetaId };

        // Sin radicado, la carpeta va a las del usuario.
        if (radicado is null) cuerpo["carpetaDestino"] = "usuario";
        else cuerpo["expedienteRadicado"] = radicado;

        // A blank or whitespace-only name is left out, so the folder keeps its name.
        if (!string.IsNullOrWhiteSpace(nombreNuevo))
            cuerpo["nombre"] = nombreNuevo;

        return cuerpo;
    }
}
