/*
 * Throttles and retries HTTP requests through static state that every Ritmo429Handler in the
 * process shares. Each attempt calls Entrar, which waits out any active pause and takes one of
 * four slots, then sends the request and releases the slot in a finally block. A 429 goes to
 * Registrar429, which turns Retry-After into a backoff and pushes the shared pause end forward.
 * Any other status resets the streak through RegistrarExito. A 429 is retried up to three attempts
 * in total when the body can be sent again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeNia.Nucleo
{
    // Compuerta común a todo el cliente: como mucho MaxEnVuelo peticiones a la vez y,
    // cuando cae un 429, una pausa que afecta a todas las peticiones, no solo a la que falló.
    public static class Compuerta429
    {
        public const int MaxEnVuelo = 4;
        /// <summary>
        /// This count includes the first send, so a request gets at most two retries.
        /// </summary>
        public const int MaxIntentos = 3;

        public static readonly TimeSpan EsperaPorDefecto = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(5);

        private static readonly SemaphoreSlim Cupos = new SemaphoreSlim(MaxEnVuelo, MaxEnVuelo);
        private static readonly object Cerrojo = new object();
        /// <summary>
        /// MinValue means there is no pause: the remaining time comes out negative, so Entrar goes
        /// straight to the semaphore.
        /// </summary>
        private static DateTime _pausaHastaUtc = DateTime.MinValue;
        private static int _consecutivos;

        public static Action<string> Log;

        public static long Total429 { get; private set; }

        public static TimeSpan EsperaAcumulada { get; private set; }

        public static int Consecutivos
        {
            get
            {
                lock (Cerrojo)
                {
                    return _consecutivos;
                }
            }
        }

        public static DateTime PausaHastaUtc
        {
            get
            {
                lock (Cerrojo)
                {
                    return _pausaHastaUtc;
                }
            }
        }

        public static int EnVuelo => MaxEnVuelo - Cupos.CurrentCount;

        // Espera a que termine la pausa y a que haya un cupo libre; si la pausa empieza
        // mientras se esperaba el cupo, lo devuelve y vuelve a esperar.
        public static async Task Entrar(CancellationToken ct = default)
        {
            while (true)
            {
                // The pause is waited out before competing for a slot, so a blocked request holds
                // no slot; a cancelled ct makes Task.Delay throw.
                TimeSpan resto = PausaHastaUtc - DateTime.UtcNow;
                if (resto > TimeSpan.Zero)
                {
                    await Task.Delay(resto, ct);
                    continue;
                }

                await Cupos.WaitAsync(ct);
                // The pause is checked again after acquiring a slot, because another request may
                // have hit a 429 meanwhile; in that case the slot is given back and the loop waits
                // again.
                resto = PausaHastaUtc - DateTime.UtcNow;
                if (!(resto > TimeSpan.Zero))
                    return;

                Cupos.Release();
                await Task.Delay(resto, ct);
            }
        }

        public static void Salir()
        {
            // Must run exactly once per completed Entrar; an extra Release beyond four throws
            // SemaphoreFullException.
            Cupos.Release();
        }

        // Espera exponencial sobre el Retry-After con un 0–25 % de dispersión, topada en EsperaMaxima.
        public static TimeSpan Registrar429(string retryAfter)
        {
            // Example with the 5 s default: the first 429 gives 5 to 6.25 s, the third gives 20 to
            // 25 s, and the seventh gives 320 s, which is capped at 300 s.
            TimeSpan base_ = SegundosDe(retryAfter) ?? EsperaPorDefecto;
            lock (Cerrojo)
            {
                _consecutivos++;
                Total429++;
                double factor = Math.Pow(2, Math.Min(_consecutivos - 1, 10));
                double segundos = Math.Min(EsperaMaxima.TotalSeconds, base_.TotalSeconds * factor);
                // Jitter is added after the first cap and the result is capped again, so the wait
                // never exceeds five minutes.
                segundos = Math.Min(EsperaMaxima.TotalSeconds, segundos * (1 + Random.Shared.NextDouble() * 0.25));
                TimeSpan espera = TimeSpan.FromSeconds(segundos);
                DateTime hasta = DateTime.UtcNow + espera;
                // The pause only moves forward, so a shorter backoff from a concurrent 429 never
                // cuts a longer one short.
                if (hasta > _pausaHastaUtc)
                    _pausaHastaUtc = hasta;
                EsperaAcumulada += espera;
                return espera;
            }
        }

        public static void RegistrarExito()
        {
            lock (Cerrojo)
            {
                _consecutivos = 0;
            }
        }

        // Retry-After admite segundos o una fecha HTTP.
        public static TimeSpan? SegundosDe(string retryAfter)
        {
            string valor = retryAfter?.Trim();
            if (string.IsNullOrEmpty(valor))
                return null;

            // A plain number such as "120" means 120 s; a negative number is clamped to zero.
            if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double segundos))
                return TimeSpan.FromSeconds(Math.Max(0, segundos));

            // Otherwise the RFC 1123 date form is tried; a date in the past gives zero.
            if (DateTimeOffset.TryParseExact(valor, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset fecha))
            {
                TimeSpan resto = fecha.UtcDateTime - DateTime.UtcNow;
                return resto > TimeSpan.Zero ? resto : TimeSpan.Zero;
            }

            return null;
        }

        /// <summary>
        /// Clears the pause and the counters but not the semaphore, so slots held by requests in
        /// flight stay taken.
        /// </summary>
        public static void Reiniciar()
        {
            lock (Cerrojo)
            {
                _pausaHastaUtc = DateTime.MinValue;
                _consecutivos = 0;
                Total429 = 0;
                EsperaAcumulada = TimeSpan.Zero;
            }
        }
    }

    // Pasa cada petición por la compuerta y reintenta los 429 hasta MaxIntentos,
    // solo si el cuerpo se puede volver a enviar.
    public sealed class Ritmo429Handler : DelegatingHandler
    {
        public Ritmo429Handler(HttpMessageHandler interno) : base(interno)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            for (int intento = 1; ; intento++)
            {
                await Compuerta429.Entrar(ct);
                string retryAfter = null;
                TimeSpan espera = default;
                HttpResponseMessage respuesta;
                try
                {
                    // An exception from the inner handler propagates without a retry, but the
                    // finally block still frees the slot.
                    respuesta = await base.SendAsync(req, ct);
                    if (respuesta.StatusCode == (HttpStatusCode)429)
                    {
                        retryAfter = respuesta.Headers.TryGetValues("Retry-After", out var valores) ? valores.FirstOrDefault() : null;
                        espera = Compuerta429.Registrar429(retryAfter);
                    }
                    else
                    {
                        Compuerta429.RegistrarExito();
                    }
                }
                finally
                {
                    // The slot is freed before logging and before any retry, so a retry never
                    // holds a slot while Entrar waits out the pause.
                    Compuerta429.Salir();
                }

                if (respuesta.StatusCode != (HttpStatusCode)429)
                    return respuesta;

                Compuerta429.Log?.Invoke(
                    $"429 en {req.Method} {req.RequestUri?.AbsolutePath}: Retry-After={retryAfter ?? "(sin cabecera)"} → " +
                    $"pausa de {espera.TotalSeconds:F0} s para todo el cliente (429 consecutivo #{Compuerta429.Consecutivos}, " +
                    $"intento {intento}/{Compuerta429.MaxIntentos}; acumulado {Compuerta429.Total429} × 429, {Compuerta429.EsperaAcumulada.TotalSeconds:F0} s de espera)");

                // Only a request with no body or with ByteArrayContent (which StringContent
                // derives from) is resent, since other content such as a stream may already be
                // consumed.
                bool reenviable = req.Content == null || req.Content is ByteArrayContent;
                // On the last attempt, or when the body can't be resent, the 429 response itself
                // goes back to the caller undisposed.
                if (intento >= Compuerta429.MaxIntentos || !reenviable)
                    return respuesta;

                respuesta.Dispose();
            }
        }
    }
}
