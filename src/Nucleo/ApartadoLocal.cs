namespace QuadeNia.Nucleo;

/// <summary>
/// Apartado espejo de carpeta fundadora: copia a un directorio de apartado los archivos
/// POSIBLEMENTE EDITADOS y, en el flujo de carpeta, retira después el nodo vigente.
/// </summary>
public static class ApartadoLocal
{
    /// <summary>Copia los archivos necesarios a destinoBase conservando su ruta relativa. Devuelve los copiados.</summary>
    public static int Apartar(string abs, string rel, string destinoBase, Func<string, bool> edicionEnVuelo)
    {
        if (!Directory.Exists(abs))
        {
            return 0; // ya no estaba: sin copia
        }
        var copiados = 0;
        foreach (var archivo in Directory.EnumerateFiles(abs, "*", SearchOption.AllDirectories))
        {
            // Takes the path relative to abs and assumes abs has no trailing separator: abs "C:\a"
            // and file "C:\a\b\c.txt" give "b\c.txt".
            var relArchivo = archivo[(abs.Length + 1)..];
            var esPlaceholder = (File.GetAttributes(archivo) & FileAttributes.ReparsePoint) != 0;
            // Reparse points are copied only when edicionEnVuelo reports the file. The key is rel
            // and the relative path joined with a backslash, not the absolute path.
            if (esPlaceholder && !edicionEnVuelo($"{rel}\\{relArchivo}"))
            {
                continue; // placeholder sin edición en vuelo: la nube conserva su copia
            }
            var destino = Path.Combine(destinoBase, relArchivo);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // File.Copy without overwrite throws if the destination already exists. The counter
            // only counts files that were really copied.
            File.Copy(archivo, destino);
            copiados++;
        }
        return copiados;
    }

    /// <summary>Caso archivo suelto del árbol: copia el archivo a destinoBase sin retirarlo.</summary>
    public static int ApartarArchivo(string archivo, string destinoBase)
    {
        if ((File.GetAttributes(archivo) & FileAttributes.ReparsePoint) != 0)
        {
            return 0; // placeholder: nada tocado, la nube conserva su copia
        }
        Directory.CreateDirectory(destinoBase);
        File.Copy(archivo, Path.Combine(destinoBase, Path.GetFileName(archivo)));
        return 1;
    }

    /// <summary>Flujo carpeta del apartado: copia + retirada del nodo. El borrado se inyecta.</summary>
    public static int ApartarYRetirar(string abs, string rel, string destinoBase,
        Func<string, bool> edicionEnVuelo, Action<string> borrar)
    {
        var copiados = Apartar(abs, rel, destinoBase, edicionEnVuelo);
        // The deletion runs only if the folder still exists after copying. The result is the copy
        // count, even when nothing was deleted.
        if (Directory.Exists(abs))
        {
            borrar(abs);
        }
        return copiados;
    }
}
