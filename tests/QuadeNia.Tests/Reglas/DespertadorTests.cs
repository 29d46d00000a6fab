/*
 * Tests the wake-up loop. Despertador keeps calling an async wait with its current mark, raises
 * the wake callback when a reply asks for it, logs a failure and retries, and ends its Bucle when
 * disposed.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class DespertadorTests
{
    [Fact]
    public async Task TrasUnFallo_PreguntaConLaMismaMarcaYLaMarcaSoloAvanza()
    {
        var marcas = new List<long>();
        var log = new List<string>();
        var listo = new TaskCompletionSource<bool>();
        int despertares = 0;
        RespuestaEspera[] guion =
        [
            new() { En = 5, Despertar = true },
            new() { En = 3 },                     // una marca menor no retrocede
            new() { En = 5, Motivo = "latido" },
        ];

        async Task<RespuestaEspera> Esperar(long marca, CancellationToken ct)
        {
            marcas.Add(marca);
            if (marcas.Count == 1) throw new HttpRequestException("caída");
            // After the failed first call, the script is replayed in order; after that the wait
            // blocks until it is cancelled.
            if (marcas.Count - 2 < guion.Length) return guion[marcas.Count - 2];
            listo.TrySetResult(true);
            await Task.Delay(Timeout.Infinite, ct);
            return null!;
        }

        var d = new Despertador(Esperar, _ => despertares++, log.Add);
        Assert.Same(listo.Task, await Task.WhenAny(listo.Task, Task.Delay(10000)));
        // Marks sent are 0 on the failure, 0 on the retry, then 5 from then on, because the reply
        // with En = 3 did not lower it.
        Assert.Equal([0, 0, 5, 5, 5], marcas);
        Assert.Equal(5, d.Marca);
        Assert.Equal(1, despertares);
        Assert.Contains("reintento en 1 s", Assert.Single(log));
        d.Dispose();
        // Dispose cancels the pending wait, so Bucle finishes.
        Assert.Same(d.Bucle, await Task.WhenAny(d.Bucle, Task.Delay(5000)));
    }
}
