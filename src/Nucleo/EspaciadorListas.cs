namespace QuadeNia.Nucleo;

/// <summary>
/// Una decisión sobre pedir la lista del árbol: qué hacer y, sólo si toca volver a ella
/// más tarde, al cabo de qué tiempo.
/// </summary>
/// <param name="Accion">Lo que el llamante debe hacer ahora.</param>
/// <param name="Espera">
/// El tiempo que queda para que el hueco del mismo sistema quede libre. Cero salvo que la
/// acción sea <see cref="AccionLista.Aplazar"/>: la espera no la decide el llamante sino esta
/// clase, y por eso viaja con la decisión en lugar de dejarse a adivinar.
/// </param>
public readonly record struct DecisionLista(AccionLista Accion, TimeSpan Espera);

/// <summary>
/// Separa las peticiones de la lista del árbol por sistema.
///
/// El descanso mínimo es de dos segundos entre peticiones de un mismo sistema.
///
/// Por sistema y no en general, a propósito: un espaciado global habría retrasado las
/// peticiones de unos sistemas por las de otros.
/// </summary>
public sealed class EspaciadorListas
{
    /// <summary>El descanso mínimo entre las peticiones de un mismo sistema.</summary>
    public static readonly TimeSpan Minimo = TimeSpan.FromSeconds(2);

    private readonly object _cerrojo = new();
    /// <summary>
    /// Ordinal comparison: system names differing only in case count as different systems.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ultima = new(StringComparer.Ordinal);
    private readonly HashSet<string> _aplazadas = new(StringComparer.Ordinal);

    /// <summary>
    /// Decide qué hacer con una petición de la lista de un sistema.
    ///
    /// Se pide al instante cuando ha pasado el descanso; si no, se aplaza hasta que venza el
    /// hueco, o no se hace nada si ese sistema ya tiene una petición aplazada.
    /// </summary>
    public DecisionLista Decidir(string sistema, DateTime ahora)
    {
        lock (_cerrojo)
        {
            // Example: the last request was at 10.0 s and one arrives at 10.5 s. That gives
            // Aplazar with 1.5 s. At 12.0 s or later it is PedirYa.
            if (!_ultima.TryGetValue(sistema, out var ultima) || ahora - ultima >= Minimo)
            {
                _ultima[sistema] = ahora;
                return new DecisionLista(AccionLista.PedirYa, TimeSpan.Zero);
            }
            // Add returns false when a deferral is already pending, so repeated requests within
            // the gap collapse into a single one.
            if (!_aplazadas.Add(sistema))
                return new DecisionLista(AccionLista.Nada, TimeSpan.Zero);
            return new DecisionLista(AccionLista.Aplazar, ultima + Minimo - ahora);
        }
    }

    /// <summary>Un hueco llega a su vencimiento: desaparece de las aplazadas y admite uno nuevo.</summary>
    public void Vencida(string sistema)
    {
        // Until this is called, further requests within the gap return Nada. Once the gap has
        // passed, PedirYa is returned regardless.
        lock (_cerrojo) _aplazadas.Remove(sistema);
    }
}
