/*
 * Tests how expediente folders on disk are matched against the server list for one system. Planear
 * yields altas, renames and bajas, and GuardaBajasMasivas holds back a large batch of bajas until
 * the same batch has waited two minutes. PlanearConLista wraps the list fetch and returns null,
 * with a log line, when it fails.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class ReconciliadorExpedientesTests
{
    static readonly DateTime T0 = new(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Only slashes are replaced, which is enough for server name A/B to match folder 11 A_B.
    /// </summary>
    static readonly Func<string, string> Sanear = s => s.Replace('/', '_');
    static ExpedienteSync Exp(int r, string n) => new() { Radicado = r, Nombre = n };

    [Fact]
    public void Planear_AltasRenombresYBajasDeRepetidasYDesconocidas()
    {
        // Trace: 12 has no folder, so it is an alta. 10 has two folders and only 10 Viejo is
        // renamed to Nuevo. 11 A_B already matches, so nothing happens. 99 is not on the server,
        // so it is a baja. Notas and 0 Cero are left alone.
        string[] disco = ["10 Viejo (2)", "10 Viejo", "11 A_B", "99 Ajeno", "Notas", "0 Cero"];
        var plan = ReconciliadorExpedientes.Planear("elvinex", disco,
            [Exp(12, "Alta"), Exp(10, "Nuevo"), Exp(11, "A/B")], Sanear, new GuardaBajasMasivas(), T0);

        // Vale la primera carpeta del 10 en orden ordinal; la otra sobra. Sin radicado válido no se toca.
        var (local, servidor) = Assert.Single(plan.Renombres);
        Assert.Equal(("10 Viejo", 10), (local.Nombre, servidor.Radicado));
        Assert.Equal(12, Assert.Single(plan.Altas).Radicado);
        Assert.Equal(["10 Viejo (2)", "99 Ajeno"], plan.Bajas.Select(b => b.Nombre));
        // Two bajas out of six folders is not massive, so none is deferred.
        Assert.Equal(0, plan.BajasDiferidas);
    }

    [Fact]
    public void BajasMasivas_SeAplazanHastaQueElMismoLoteLlevaDosMinutos()
    {
        // 21 ajenas de 41 carpetas: más de 20 y más de la mitad.
        var conocidos = Enumerable.Range(1, 20).Select(r => Exp(r, "E")).ToList();
        // The disk holds the 20 known folders plus 21 unknown ones, 101 to 121.
        var disco = conocidos.Select(e => $"{e.Radicado} E").Concat(Enumerable.Range(101, 21).Select(r => $"{r} X")).ToList();
        var guarda = new GuardaBajasMasivas();
        // Every call shares one guard, so it remembers when this batch was first seen.
        PlanExpedientes Plan(TimeSpan t) => ReconciliadorExpedientes.Planear("s", disco, conocidos, Sanear, guarda, T0 + t);

        var p = Plan(TimeSpan.Zero);
        // First sighting: all 21 bajas are deferred and the plan counts as empty.
        Assert.True(p.Vacio);
        Assert.Equal(21, p.BajasDiferidas);
        // At 119 s the batch is still held back.
        Assert.Empty(Plan(TimeSpan.FromSeconds(119)).Bajas);
        p = Plan(TimeSpan.FromMinutes(2));
        Assert.Equal((21, 0), (p.Bajas.Count, p.BajasDiferidas));
        Assert.Equal(21, Plan(TimeSpan.FromMinutes(3)).BajasDiferidas); // confirmado, el plazo vuelve a empezar

        // Massive means more than 20 bajas and more than half the folders: 20 of 20 fails the
        // first rule, and 21 of 42 is exactly half.
        Assert.False(GuardaBajasMasivas.EsMasiva(20, 20));
        Assert.False(GuardaBajasMasivas.EsMasiva(21, 42));
        Assert.True(GuardaBajasMasivas.EsMasiva(21, 41));

        // La espera es por sistema y por lote (sin importar el orden): otro lote vuelve a empezar.
        var g = new GuardaBajasMasivas();
        var dos = TimeSpan.FromMinutes(2);
        // Trace: a[1,2] starts at T0; system b is timed on its own; a[1,3] at two minutes is a new
        // batch and restarts the clock; a[3,1] two minutes later is the same set, so it is
        // confirmed.
        Assert.False(g.Confirmar("a", [1, 2], T0));
        Assert.False(g.Confirmar("b", [1, 2], T0 + dos));
        Assert.False(g.Confirmar("a", [1, 3], T0 + dos));
        Assert.True(g.Confirmar("a", [3, 1], T0 + dos + dos));
    }

    [Fact]
    public async Task PlanearConLista_SiLaListaFallaNoPlaneaYLoRegistra()
    {
        var log = new List<string>();
        // The fetch throws, yet the result is null instead of an exception, and the single log
        // line names the system in quotes along with the exception type and message.
        var r = await ReconciliadorExpedientes.PlanearConLista("elvinex", ["5 X"],
            () => throw new HttpRequestException("caída"), Sanear, new GuardaBajasMasivas(), T0, log.Add);
        Assert.Null(r);
        Assert.Contains("'elvinex'", Assert.Single(log));
        Assert.Contains("HttpRequestException: caída", log[0]);
    }
}
