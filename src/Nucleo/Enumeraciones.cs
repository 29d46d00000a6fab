/*
 * Declares two plain enums whose members are numbered from zero.
 */
namespace QuadeNia.Nucleo
{
    public enum AccionLista
    {
        PedirYa = 0,
        Aplazar = 1,
        Nada = 2,
    }

    public enum Sistema
    {
        Reclamacion = 0,
        Elvinex = 1,
    }
}
