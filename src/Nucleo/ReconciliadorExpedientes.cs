/*
 * Reconciles the expediente folders found on disk for one system against the server's list. A
 * folder belongs to an expediente when its name starts with a positive radicado. The first folder
 * per radicado in ordinal order is kept and renamed if its name differs. Duplicates and unknown
 * radicados become removals, and server entries with no kept folder become additions. Mass
 * removals are held back through `GuardaBajasMasivas`, which is keyed per system and needs the
 * same batch seen again after two minutes. `PlanearConLista` fetches the list first and returns
 * null on any failure, so the caller changes nothing.
 */
namespace QuadeNia.Nucleo;
public sealed record CarpetaExpedienteLocal(int Radicado, string Nombre);

/// <summary>Lo que el reconciliador va a hacer con las carpetas de expediente de un sistema.</summary>
public sealed class PlanExpedientes
{
    /// <summary>Bajas aplazadas por ser masivas y estar aún sin confirmar.</summary>
    public int BajasDiferidas { get; set; }
    /// <summary>
    /// Ignores `BajasDiferidas`, so a plan whose only effect is deferred removals counts as empty.
    /// </summary>
    public bool Vacio => Altas.Count == 0 && Renombres.Count == 0 && Bajas.Count == 0;

    public List<ExpedienteSync> Altas { get; } = new();
    public List<(CarpetaExpedienteLocal Local, ExpedienteSync Servidor)> Renombres { get; } = new();
    public List<CarpetaExpedienteLocal> Bajas { get; } = new();
}

/// <summary>Aplaza las bajas masivas hasta que el mismo lote sigue pendiente pasado un tiempo.</summary>
public sealed class GuardaBajasMasivas
{
    public const int MinimoMasivo = 20;
    public static readonly TimeSpan Confirmacion = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One pending batch per system: its fingerprint and the time it was first seen.
    /// </summary>
    readonly Dictionary<string, (string Huella, DateTime Desde)> _pendientes =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Both conditions must hold: for example, 21 of 40 is mass (42 &gt; 40), while 21 of 42 is
    /// not, and neither is 20 of 20 (not above 20).
    /// </summary>
    public static bool EsMasiva(int bajas, int enDisco) => bajas > MinimoMasivo && bajas * 2 > enDisco;

    /// <returns>True cuando el mismo lote lleva al menos 2 minutos pendiente.</returns>
    public bool Confirmar(string sistema, IReadOnlyCollection<int> radicadosBaja, DateTime ahora)
    {
        // Sorting makes the fingerprint independent of order; a radicado repeated in duplicate
        // folders appears repeatedly.
        string huella = string.Join(',', radicadosBaja.OrderBy(r => r));
        if (_pendientes.TryGetValue(sistema, out var p) && p.Huella == huella)
        {
            // Seen at 10:00:00, the batch is refused at 10:01:59 and confirmed at 10:02:00.
            if (ahora - p.Desde < Confirmacion) return false;
            // Cleared after confirming, so a later mass batch starts a fresh two-minute wait.
            _pendientes.Remove(sistema);
            return true;
        }
        // A new or different batch restarts the timer at `ahora`.
        if (!_pendientes.TryGetValue(sistema, out p) || p.Huella != huella)
            _pendientes[sistema] = (huella, ahora);
        return false;
    }

    public void Olvidar(string sistema) => _pendientes.Remove(sistema);
}

public static class ReconciliadorExpedientes
{
    public static int? RadicadoDe(string carpeta)
    {
        int espacio = carpeta.IndexOf(' ');
        // "123 Name" gives 123; "abc" or "0 x" give null.
        if (!int.TryParse(espacio < 0 ? carpeta : carpeta.Substring(0, espacio), out int radicado) || radicado <= 0)
            return null;
        return radicado;
    }

    /// <summary>
    /// `Trim` drops the trailing space when the sanitized name is empty: radicado 123 gives "123".
    /// </summary>
    public static string NombreCarpeta(ExpedienteSync e, Func<string, string> sanear) =>
        $"{e.Radicado} {sanear(e.Nombre)}".Trim();

    public static PlanExpedientes Planear(string sistema, IReadOnlyList<string> carpetasEnDisco, IReadOnlyList<ExpedienteSync> servidor,
        Func<string, string> sanear, GuardaBajasMasivas guarda, DateTime ahora)
    {
        var plan = new PlanExpedientes();
        var porRadicado = new Dictionary<int, ExpedienteSync>();
        // With repeated radicados from the server, the last entry wins.
        foreach (var expediente in servidor) porRadicado[expediente.Radicado] = expediente;

        var locales = new List<CarpetaExpedienteLocal>();
        // Folders without a valid radicado are ignored entirely and are never removed.
        foreach (var carpeta in carpetasEnDisco)
            if (RadicadoDe(carpeta) is int radicado)
                locales.Add(new CarpetaExpedienteLocal(radicado, carpeta));

        // Por radicado vale la primera carpeta en orden ordinal; las repetidas y las
        // que el servidor no tiene son bajas.
        var vistos = new HashSet<int>();
        var bajas = new List<CarpetaExpedienteLocal>();
        // Given "12 A" and "12 B" for the same radicado, "12 A" is kept and "12 B" becomes a
        // removal.
        foreach (var local in locales.OrderBy(l => l.Nombre, StringComparer.Ordinal))
        {
            // `TryGetValue` runs first, so unknown radicados never enter `vistos` and cannot block
            // an addition.
            if (!porRadicado.TryGetValue(local.Radicado, out var delServidor) || !vistos.Add(local.Radicado))
            {
                bajas.Add(local);
                continue;
            }
            if (!string.Equals(local.Nombre, NombreCarpeta(delServidor, sanear), StringComparison.Ordinal))
                plan.Renombres.Add((local, delServidor));
        }

        // An addition is any server expediente that no kept folder matched, in radicado order.
        foreach (var expediente in servidor.OrderBy(x => x.Radicado))
            if (!vistos.Contains(expediente.Radicado))
                plan.Altas.Add(expediente);

        // The disk count is `locales`, meaning only folders with a parsed radicado.
        bool masiva = bajas.Count > 0 && GuardaBajasMasivas.EsMasiva(bajas.Count, locales.Count);
        // An unconfirmed mass removal returns the plan with additions and renames but no removals,
        // and records how many were held back.
        if (masiva && !guarda.Confirmar(sistema, bajas.Select(b => b.Radicado).ToArray(), ahora))
        {
            plan.BajasDiferidas = bajas.Count;
            return plan;
        }
        // A non-mass pass clears any pending batch, so a later mass removal must wait the full two
        // minutes again.
        if (!masiva) guarda.Olvidar(sistema);

        plan.Bajas.AddRange(bajas);
        return plan;
    }

    /// <summary>
    /// Also returns the fetched list, so the caller can use the same data the plan was built from.
    /// </summary>
    public static async Task<(PlanExpedientes, List<ExpedienteSync>)?> PlanearConLista(string sistema, IReadOnlyList<string> carpetasEnDisco,
        Func<Task<List<ExpedienteSync>>> pedirLista, Func<string, string> sanear, GuardaBajasMasivas guarda, DateTime ahora, Action<string>? log = null)
    {
        List<ExpedienteSync> lista;
        try
        {
            lista = await pedirLista();
        }
        catch (Exception e)
        {
            log?.Invoke($"Expedientes '{sistema}': la lista no llegó completa ({e.GetType().Name}: {e.Message}); no se toca nada");
            // Null, unlike an empty plan, means the list never arrived and no reconciliation
            // should happen.
            return null;
        }
        return (Planear(sistema, carpetasEnDisco, lista, sanear, guarda, ahora), lista);
    }
}
