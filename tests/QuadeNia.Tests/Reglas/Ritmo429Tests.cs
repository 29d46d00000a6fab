/*
 * Tests the 429 gate shared by all callers. SegundosDe parses a Retry-After value, and
 * Registrar429 extends a common pause that grows with consecutive 429s up to a cap. RegistrarExito
 * resets the streak, and Ritmo429Handler retries a request answered with 429 as long as its body
 * can be sent again.
 */
using System.Globalization;
using System.Net;
using QuadeNia.Nucleo;
using static QuadeNia.Nucleo.Compuerta429;

namespace QuadeNia.Tests.Reglas;

// La pausa es estática: se reinicia en cada prueba.
public class Ritmo429Tests : IDisposable
{
    const HttpStatusCode Muchas = (HttpStatusCode)429;
    public Ritmo429Tests() => Reiniciar();
    public void Dispose() => Reiniciar();

    [Fact]
    public void SegundosDe_AdmiteSegundosYFechaHttp()
    {
        // Seconds may be fractional and padded, and negatives clamp to zero. Null or text that is
        // neither a number nor an HTTP date gives null, and a past date gives zero.
        Assert.Equal(TimeSpan.FromSeconds(2.5), SegundosDe(" 2.5 "));
        Assert.Equal(TimeSpan.Zero, SegundosDe("-3"));
        Assert.Null(SegundosDe(null!));
        Assert.Null(SegundosDe("pronto"));
        string fecha = DateTime.UtcNow.AddSeconds(60).ToString("r", CultureInfo.InvariantCulture);
        // A date one minute ahead gives the time left until it, allowing for the seconds that pass
        // in between.
        Assert.InRange(SegundosDe(fecha)!.Value.TotalSeconds, 55, 60);
        Assert.Equal(TimeSpan.Zero, SegundosDe("Mon, 01 Jan 2001 00:00:00 GMT"));
    }

    [Fact]
    public void Registrar429_PausaParaTodosQueCreceConLosSeguidosYElExitoLaReinicia()
    {
        double Segundos(string? ra) => Registrar429(ra!).TotalSeconds;

        var antes = DateTime.UtcNow;
        // The first 429 pauses between 10 and 12.5 s, and PausaHastaUtc moves forward by about
        // that much.
        double s = Segundos("10");
        Assert.InRange(s, 10, 12.5);
        Assert.InRange((PausaHastaUtc - antes).TotalSeconds, s, s + 1);
        // Each consecutive 429 doubles the base: 10×2 on the second, the 5 s default ×4 on the
        // third, and the fourth is capped at exactly 300 s.
        Assert.InRange(Segundos("10"), 20, 25);
        Assert.InRange(Segundos(null), 20, 25); // sin cabecera, 5 s por defecto, ×4
        Assert.Equal(300, Segundos("1000"));
        // Total429 counts every 429, while Consecutivos is only the current streak.
        Assert.Equal((4, 4L), (Consecutivos, Total429));

        var pausa = PausaHastaUtc;
        RegistrarExito();
        Assert.Equal(0, Consecutivos);
        // After a success the multiplier is back to one.
        Assert.InRange(Segundos("10"), 10, 12.5);
        Assert.Equal(pausa, PausaHastaUtc); // una pausa más corta no acorta la vigente
    }

    // Contesta 429 las primeras `fallos` veces.
    sealed class Servidor(int fallos) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request the handler passes on, retries included.
        /// </summary>
        public int Llamadas;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var r = new HttpResponseMessage(++Llamadas > fallos ? HttpStatusCode.OK : Muchas);
            r.Headers.Add("Retry-After", "0");
            return Task.FromResult(r);
        }
    }

    static async Task<(HttpStatusCode, int)> Enviar(HttpContent? cuerpo, int fallos = 9)
    {
        var servidor = new Servidor(fallos);
        // The handler wraps the server above, so Llamadas is the number of attempts it made.
        using var cliente = new HttpMessageInvoker(new Ritmo429Handler(servidor));
        using var r = await cliente.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://x/y") { Content = cuerpo }, default);
        return (r.StatusCode, servidor.Llamadas);
    }

    [Fact]
    public async Task Handler_ReintentaHastaMaxIntentosSoloSiElCuerpoSePuedeReenviar()
    {
        // With no body or a ByteArrayContent, the request is retried up to MaxIntentos and the
        // last 429 is returned. A StreamContent body is sent only once.
        Assert.Equal((Muchas, MaxIntentos), await Enviar(null));
        Assert.Equal((Muchas, MaxIntentos), await Enviar(new ByteArrayContent([1])));
        Assert.Equal((Muchas, 1), await Enviar(new StreamContent(new MemoryStream([1]))));
        // One 429 and then OK takes two calls. The success clears the streak, and EnVuelo is back
        // to zero.
        Assert.Equal((HttpStatusCode.OK, 2), await Enviar(new StringContent("a"), 1));
        Assert.Equal(0, Consecutivos);
        Assert.Equal(0, EnVuelo);
    }
}
