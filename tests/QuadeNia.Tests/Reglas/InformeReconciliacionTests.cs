/*
 * Tests the static reconciliation counters: Sumar adds up altas, bajas, renombres and diferidas
 * along with a time in ms, and Tomar returns them as one text line and empties them.
 */
using QuadeNia.Nucleo;
using static QuadeNia.Nucleo.InformeReconciliacion;

namespace QuadeNia.Tests.Reglas;

public class InformeReconciliacionTests
{
    [Fact]
    public void Tomar_SumaDesdeLaUltimaTomaConElMayorTiempoYVacia()
    {
        Tomar(); // restos de otras pruebas
        Sumar(0, 0, 0, 0, 999); // sin movimientos no cuenta, ni su tiempo
        Assert.Null(Tomar());

        Sumar(1, 2, 0, 0, 50);
        Sumar(1, 0, 3, 4, null);
        Sumar(0, 1, 0, 0, 20);
        // Each field sums its argument across calls (altas 1+1+0=2, bajas 2+0+1=3). The ms field
        // is the largest time seen, not a sum, and a null time adds nothing.
        Assert.Equal("plataforma=windows;altas=2;bajas=3;renombres=3;diferidas=4;ms=50", Tomar());
        Assert.Null(Tomar());

        Sumar(0, 0, 1, 0, null);
        // With no time recorded, the ms field is left out.
        Assert.Equal("plataforma=windows;altas=0;bajas=0;renombres=1;diferidas=0", Tomar());
    }
}
