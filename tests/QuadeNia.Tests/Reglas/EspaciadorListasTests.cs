/*
 * Tests EspaciadorListas, which keeps list requests for each system two seconds apart. Inside the
 * gap, the first request gets Aplazar with the time left, and later ones get Nada until Vencida is
 * called for that system.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class EspaciadorListasTests
{
    [Fact]
    public void Decidir_EspaciaDosSegundosPorSistemaYAplazaUnaSolaVez()
    {
        var e = new EspaciadorListas();
        var t0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DecisionLista En(string s, double seg) => e.Decidir(s, t0.AddSeconds(seg));

        Assert.Equal(new DecisionLista(AccionLista.PedirYa, TimeSpan.Zero), En("a", 0));
        // At 0.5 s, 1.5 s of the 2 s gap remain. The next early request finds a postponement
        // already pending.
        Assert.Equal(new DecisionLista(AccionLista.Aplazar, TimeSpan.FromSeconds(1.5)), En("a", 0.5));
        Assert.Equal(AccionLista.Nada, En("a", 0.6).Accion);
        Assert.Equal(AccionLista.PedirYa, En("b", 0.6).Accion); // otro sistema, otro hueco
        e.Vencida("a");
        // After Vencida another postponement is allowed: at 1 s, 1 s remains.
        Assert.Equal(new DecisionLista(AccionLista.Aplazar, TimeSpan.FromSeconds(1)), En("a", 1));
        Assert.Equal(AccionLista.PedirYa, En("a", 2).Accion);
    }
}
