// Stand-in de Windows.Storage (WinRT) para Mono: no es la API real de Windows.
namespace Windows.Storage;

/// <summary>Una carpeta del disco, por su ruta.</summary>
public sealed class StorageFolder
{
    public string Path { get; }

    private StorageFolder(string ruta) => Path = ruta;

    public static Task<StorageFolder> GetFolderFromPathAsync(string ruta)
    {
        if (!Directory.Exists(ruta)) throw new FileNotFoundException("No existe la carpeta", ruta);
        return Task.FromResult(new StorageFolder(ruta));
    }
}
