/*
 * Two exception types carry an HTTP status: ApiException falls back to an "HTTP <code>" message
 * when none is given, and ApiRechazoException also carries the server's rejection code beside its
 * message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace QuadeNia.Nucleo;

public sealed class ApiException(HttpStatusCode status, string? message = null) : Exception(message ?? $"HTTP {(int)status}")
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>Rechazo del servidor con su código canónico.</summary>
public sealed class ApiRechazoException(
    HttpStatusCode status,
    string codigo,
    string mensaje) : Exception(mensaje)
{
    public HttpStatusCode Status { get; } = status;
    public string Codigo { get; } = codigo;
}
