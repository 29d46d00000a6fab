/*
 * Tests how a local folder move is planned and how the request body for a server-side folder move
 * is built.
 */
using QuadeNia.Nucleo;
using static QuadeNia.Nucleo.MovimientoCarpeta;

namespace QuadeNia.Tests.Reglas;

public class MovimientoCarpetaTests
{
    [Fact]
    public void PlanLocal_DecideSegunMadreYContenedor()
    {
        var pares = new List<(string, string)>();
        bool Mismo(string a, string b) { pares.Add((a, b)); return a[0] == b[0]; }

        // With no new parent the plan is Retirar; with the parent unchanged it is Nada.
        Assert.Equal(new Plan(Accion.Retirar, null), PlanLocal(@"A\x", "x", null, Mismo));
        Assert.Equal(new Plan(Accion.Nada, null), PlanLocal(@"A\x", "x", "A", Mismo));
        // Dentro de sí misma, sin distinguir mayúsculas: nunca terminaría.
        Assert.Equal(new Plan(Accion.Nada, null), PlanLocal(@"A\x", "x", @"a\X\sub", Mismo));
        // None of these cases called the container check.
        Assert.Empty(pares);
        // The check gets the old full path and the new one. Here both start with A, so the plan is
        // Mover to parent plus name.
        Assert.Equal(new Plan(Accion.Mover, @"A\b\x"), PlanLocal(@"A\x", "x", @"A\b", Mismo));
        // The root as parent gives the new path x, which the check sees as a different container,
        // so the plan is Reubicar with just the name.
        Assert.Equal(new Plan(Accion.Reubicar, "x"), PlanLocal(@"A\x", "x", "", Mismo));
        Assert.Equal([(@"A\x", @"A\b\x"), (@"A\x", "x")], pares);
    }

    [Fact]
    public void Cuerpo_SinRadicadoVaAlUsuarioYElNombreSoloSiHay()
    {
        // With no radicado the destination is the user area. A blank name is left out, and
        // carpetaId is sent even when null.
        var usuario = Cuerpo(null, 4, " ");
        Assert.Equal(new Dictionary<string, object?> { ["carpetaId"] = 4, ["carpetaDestino"] = "usuario" }, usuario);
        var expediente = Cuerpo(77, null, "Nueva");
        Assert.Equal(new Dictionary<string, object?> { ["carpetaId"] = null, ["expedienteRadicado"] = 77, ["nombre"] = "Nueva" }, expediente);
    }
}
