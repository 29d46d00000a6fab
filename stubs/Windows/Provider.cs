// Stand-in de Windows.Storage.Provider (WinRT) para Mono: no es la API real de Windows.
// El registro de sync roots vive en este proceso.
using System.Collections.Concurrent;

namespace Windows.Storage.Provider;

public enum StorageProviderHydrationPolicy { Full = 2 }

public enum StorageProviderHydrationPolicyModifier { None = 0 }

public enum StorageProviderPopulationPolicy { Full = 1 }

public enum StorageProviderInSyncPolicy { FileLastWriteTime = 256 }

public sealed class StorageProviderSyncRootInfo
{
    public string Id { get; set; } = "";
    public StorageFolder? Path { get; set; }
    public string DisplayNameResource { get; set; } = "";
    public string IconResource { get; set; } = "";
    public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
    public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
    public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
    public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
    public string Version { get; set; } = "";
    public bool ShowSiblingsAsGroup { get; set; }
    public byte[]? Context { get; set; }
}

public static class StorageProviderSyncRootManager
{
    private static readonly ConcurrentDictionary<string, StorageProviderSyncRootInfo> Registradas = new();

    /// <summary>
    /// Keeps the info under its Id without the checks Windows makes on registration, and replaces
    /// any earlier entry with the same Id.
    /// </summary>
    public static void Register(StorageProviderSyncRootInfo info) => Registradas[info.Id] = info;

    public static void Unregister(string id)
    {
        if (!Registradas.TryRemove(id, out _)) throw new ArgumentException("Sync root no registrada: " + id);
    }

    public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots() => Registradas.Values.ToList();
}
