namespace QuadeNia.Nucleo;

/// <summary>
/// Pregunta al servidor si hay un evento de cambio posterior a la marca de este cliente y
/// avisa para que se refresque el árbol.
///
/// La forma de hablar es <c>GET api/drive/sync/esperar?desde={n}</c>. La
/// respuesta trae la marca alcanzada, si hay que despertar y el motivo:
/// <list type="bullet">
/// <item>Si hay cambios, se avisa y se avanza la marca.</item>
/// <item>Sin novedad, es un latido: marca intacta.</item>
/// <item>Tras un reinicio se espera un momento antes de volver a preguntar.</item>
/// </list>
/// Errores de red: reintentar sobre la misma marca con espera creciente. Avanzar a ciegas
/// perdería eventos que llegasen durante la caída; reintentar sobre marca intacta no, porque
/// los eventos seguirán en la caché cuando el servidor vuelva.
/// </summary>
public sealed class Despertador : IDisposable
{
    public static readonly TimeSpan EsperaMinima = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(60);

    private readonly CancellationTokenSource _cts = new();
    private readonly Func<long, CancellationToken, Task<RespuestaEspera>> _esperar;
    private readonly Action<DateTime> _alDespertar;
    private readonly Action<string>? _log;

    /// <summary>
    /// Última marca de cambio conocida. Empieza en 0.
    /// </summary>
    public long Marca { get; private set; }

    /// <summary>
    /// The running loop. It ends when Dispose cancels it.
    /// </summary>
    public Task Bucle { get; }

    /// <param name="esperar">Llamada HTTP que espera cambios posteriores a la marca.</param>
    /// <param name="alDespertar">Se ejecuta con el reloj del despertador; el llamante hace el refresco.</param>
    public Despertador(
        Func<long, CancellationToken, Task<RespuestaEspera>> esperar,
        Action<DateTime> alDespertar,
        Action<string>? log = null)
    {
        _esperar = esperar;
        _alDespertar = alDespertar;
        _log = log;
        // The loop starts in the constructor on the thread pool, so alDespertar and log run off
        // the UI thread.
        Bucle = Task.Run(() => Correr(_cts.Token));
    }

    private async Task Correr(CancellationToken ct)
    {
        TimeSpan pausa = EsperaMinima;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var r = await _esperar(Marca, ct);
                // Any answer, heartbeat or not, resets the backoff to one second.
                pausa = EsperaMinima;

                // La marca solo avanza; nunca retrocede.
                if (r.En > Marca) Marca = r.En;

                // Despertar sólo por novedad real.
                if (r.Despertar) _alDespertar(DateTime.UtcNow);

                // Tras un reinicio se frena antes de volver a preguntar, para no entrar en un
                // bucle sin freno.
                if (r.Motivo == "reinicio")
                    await Task.Delay(EsperaMinima, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from this token ends the loop. Other cancellations, such as an
                // HTTP timeout, fall to the next catch and are retried.
                break;
            }
            catch (Exception ex)
            {
                // Sin respuesta el cliente no se apaga: se reintenta sobre la misma marca con
                // espera creciente.
                _log?.Invoke($"Despertador: sin respuesta ({ex.GetType().Name}: {ex.Message}); reintento en {pausa.TotalSeconds:F0} s");
                try { await Task.Delay(pausa, ct); }
                catch (OperationCanceledException) { break; }
                // Doubles up to the cap: 1, 2, 4, 8, 16, 32, 60, 60… seconds.
                pausa = TimeSpan.FromSeconds(Math.Min(EsperaMaxima.TotalSeconds, pausa.TotalSeconds * 2));
            }
        }
    }

    public void Dispose()
    {
        // Cancelling wakes any pending wait or request, and the loop leaves through the break.
        _cts.Cancel();
        _cts.Dispose();
    }
}
