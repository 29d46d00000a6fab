/*
 * Checks when the session store writes its JSON, using a writer delegate instead of the disk so
 * that each write lands in a list. The first test uses a writer that throws while `ocupado` is
 * set. The second deletes the session first, then sends a background change and then a required
 * change.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class SesionAlmacenTests
{
    [Fact]
    public void Cambiar_ObligatorioSoloSiSeEscribeYElOpcionalQuedaPendiente()
    {
        bool ocupado = true;
        var escritos = new List<string>();
        var s = new SesionAlmacen(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), (_, json) =>
        {
            // While `ocupado` is true, every write fails as if another process held the file.
            if (ocupado) throw new SesionOcupadaException(new IOException());
            escritos.Add(json);
        });

        // A required change whose write fails propagates the exception and is undone: Correo stays
        // null and nothing is left pending.
        Assert.Throws<SesionOcupadaException>(() => s.Cambiar(d => d.Correo = "a@b"));
        Assert.Null(s.Ver().Correo);
        Assert.False(s.PendienteDeGuardar);

        // A non-required change with the same failing writer does not throw: the value stays in
        // memory and is marked as pending.
        s.Cambiar(d => d.CursorCambios = "k1", obligatorio: false);
        Assert.Equal("k1", s.Ver().CursorCambios);
        Assert.True(s.PendienteDeGuardar);

        ocupado = false;
        // The next required write that succeeds also carries the pending cursor, so exactly one
        // JSON holds both fields and the pending flag clears.
        s.Cambiar(d => d.Correo = "c@d");
        Assert.False(s.PendienteDeGuardar);
        Assert.Contains("\"CursorCambios\":\"k1\"", Assert.Single(escritos));
        Assert.Contains("\"Correo\":\"c@d\"", escritos[0]);
    }

    /// <summary>Cerrar sesión con un ciclo de Delta en vuelo: su cursor llega después del borrado.</summary>
    [Fact]
    public void Borrar_UnGuardadoDeFondoPosteriorNoVuelveACrearElArchivo()
    {
        var escritos = new List<string>();
        var s = new SesionAlmacen(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), (_, json) => escritos.Add(json));

        s.Borrar();
        // After Borrar, a background change does not write, so the deleted file is not recreated.
        s.Cambiar(d => d.CursorCambios = "k1", obligatorio: false);
        Assert.Empty(escritos);

        // A required change still writes after the deletion.
        s.Cambiar(d => d.Correo = "a@b");
        Assert.Single(escritos);
    }
}
