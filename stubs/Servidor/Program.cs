// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text.Encodings.Web;
using Servidor;

// Carpeta del proyecto (la fija el .csproj al compilar); si no está, la de la salida.
string carpeta = typeof(Estado).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "CarpetaProyecto")?.Value is { } c && Directory.Exists(c) ? c : AppContext.BaseDirectory;
string Variable(string nombre, string porDefecto) => Environment.GetEnvironmentVariable(nombre) is { Length: > 0 } v ? v : porDefecto;

int puerto = int.Parse(Variable("SERVIDOR_PUERTO", "8443"));
string rutaCert = Variable("SERVIDOR_CERT", Path.Combine(carpeta, "run", "servidor.crt"));
string rutaDatos = Variable("SERVIDOR_DATOS", Path.Combine(carpeta, "datos.json"));
var latido = TimeSpan.FromSeconds(double.Parse(Variable("SERVIDOR_LATIDO_S", "5"), System.Globalization.CultureInfo.InvariantCulture));
const string Dominio = ".elvinex.test";

string? rutaEstado = Environment.GetEnvironmentVariable("SERVIDOR_ESTADO") is { Length: > 0 } e ? e : null;

var estado = new Estado(rutaDatos, rutaEstado);
var cert = Certificado.Crear(rutaCert);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.Listen(IPAddress.Loopback, puerto, l => l.UseHttps(cert, h => h.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13));
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

var app = builder.Build();

app.Use(async (ctx, next) =>
{
    var req = ctx.Request;
    string ruta = req.Path.Value ?? "";
    estado.AnotarPeticion($"{req.Method} {ruta}{req.QueryString}");
    try
    {
        // Fallos inyectados: antes que nada, salvo en /_control.
        if (!ruta.StartsWith("/_control") && estado.TomarFallo(req.Method, ruta) is { } f)
        {
            ctx.Response.StatusCode = f.Status;
            string cuerpo = f.Cuerpo ?? "";
            if (cuerpo.Length > 0)
            {
                ctx.Response.ContentType = cuerpo.TrimStart() switch
                {
                    ['{', ..] or ['[', ..] => "application/json", ['<', ..] => "application/xml", _ => "text/plain; charset=utf-8",
                };
                await ctx.Response.WriteAsync(cuerpo);
            }
            return;
        }
        if (ruta.StartsWith("/api/"))
        {
            // El despacho va en el subdominio: {despacho}.elvinex.test
            string host = req.Host.Host.ToLowerInvariant();
            string despacho = host.EndsWith(Dominio) ? host[..^Dominio.Length] : "";
            if (!estado.Despachos.Contains(despacho))
                throw new Rechazo(404, "DESPACHO_DESCONOCIDO", $"No hay despacho en {req.Host.Host}");
            var (usuario, status) = estado.Autenticar(despacho, req.Headers.Authorization);
            if (status == 401)
            {
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Elvinex 360\"";
                throw new Rechazo(401, "NO_AUTENTICADO", "Correo o clave de aplicación no válidos");
            }
            if (status == 403) throw new Rechazo(403, "SIN_ACCESO_DRIVE", "El usuario no tiene acceso al Drive");
            ctx.Items["usuario"] = usuario;
        }
        await next();
    }
    catch (Rechazo r) when (!ctx.Response.HasStarted)
    {
        ctx.Response.StatusCode = r.Status;
        await ctx.Response.WriteAsJsonAsync(new { success = false, code = r.Codigo, message = r.Message });
    }
});

Api.Mapear(app, estado, latido);
Control.Mapear(app, estado);

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Servidor listo en https://*{Dominio}:{puerto}"));
app.Run();
