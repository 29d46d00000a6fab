using System.Threading;
using System.Threading.Tasks;

namespace QuadeNia.Nucleo
{
    // Todo lo que se pide a Elvinex para el árbol pasa por estos tres métodos,
    // de modo que se puede simular en pruebas.
    public interface IFuenteArbol
    {
        /// <summary>
        /// Every call accepts an optional token, so a fake can finish or cancel immediately.
        /// </summary>
        Task<RespuestaListado> Listado(string cursor, CancellationToken ct = default);

        Task<RespuestaDocumentos> DocumentosDeExpediente(int radicado, CancellationToken ct = default);

        Task<RespuestaDocumentos> MisDocumentos(CancellationToken ct = default);
    }
}
