/*
 * Drives the wizard's behavior. Validation turns the Continuar and Conectar buttons on and off,
 * and IrAPaso2 fills the domain pill. Conectar saves the credentials and runs the injected connect
 * callback. Transicion slides one step panel out and the next one in, using the shared timer.
 */
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;

namespace QuadeNia.UI;

public sealed partial class VentanaConexion
{
    private void ValidarPaso1() => _continuar.Enabled = _despacho.Caja.Text.Trim().Length > 0;

    private void ValidarPaso2() => _conectarBtn.Enabled = _correo.Caja.Text.Trim().Length > 0 && _clave.Caja.Text.Trim().Length > 0;

    private void IrAPaso2()
    {
        // The subdomain is trimmed and lowercased, so " MiDespacho " becomes "midespacho."
        // followed by Sesion.DominioBase.
        _pill.Text = _despacho.Caja.Text.Trim().ToLowerInvariant() + "." + Sesion.DominioBase;
        _pill.Invalidate();
        Transicion(_paso1, _paso2, 1);
    }

    private async Task Conectar()
    {
        _error.Text = "";
        _conectarBtn.Ocupado = true;
        try
        {
            // Credentials are saved before the callback runs because _conectar reads them from the
            // session. With a null callback, a successful save moves straight to step 3.
            Sesion.Guardar(_despacho.Caja.Text, _correo.Caja.Text, _clave.Caja.Text);
            if (_conectar != null) await _conectar();
            _conectarBtn.Ocupado = false;
            Transicion(_paso2, _paso3, 2);
        }
        catch (ApiException api) when (api.Status == HttpStatusCode.Forbidden)
        {
            // After a 403 or any other general failure, the stored key is cleared while despacho
            // and correo stay. A busy session file keeps the key, so the user can simply retry.
            Sesion.BorrarClave();
            _conectarBtn.Ocupado = false;
            _error.Text = "\uE7BA  El servidor rechazó el acceso al Drive: pídele al administrador de tu firma que revise tu usuario.";
        }
        catch (SesionOcupadaException)
        {
            Registro.Error("Asistente: el archivo de sesión siguió ocupado por otro programa");
            _conectarBtn.Ocupado = false;
            _error.Text = "  Otro programa tenía ocupado el archivo de QuadeNia. Vuelve a intentarlo en unos segundos.";
        }
        catch (Exception ex)
        {
            Registro.Error("Asistente: " + ex.Message);
            Sesion.BorrarClave();
            _conectarBtn.Ocupado = false;
            _error.Text = "\uE7BA  No se pudo conectar. Revisa el despacho, el correo y la clave.";
        }
    }

    /// <summary>Mueve los dos pasos de lado a lado mientras la ventana se reacomoda al alto del paso siguiente.</summary>
    private void Transicion(Panel desde, Panel hacia, int indiceDestino, bool haciaAtras = false)
    {
        _animador.Stop();
        int altoInicial = ClientSize.Height, altoFinal = _altos[indiceDestino];
        // The incoming panel starts one full width off to the side it enters from: the right side
        // going forward, the left side going back.
        hacia.Location = new Point(haciaAtras ? -Ancho : Ancho, 0);
        hacia.Visible = true;
        hacia.BringToFront();
        int inicio = Environment.TickCount;
        void Paso(object? s, EventArgs e)
        {
            // Progress runs from 0 to 1 over 280 ms with a cubic ease-out. For example, at 140 ms
            // avance is 0.5 and suave is 1 - 0.5³ = 0.875.
            float avance = Math.Min(1f, (Environment.TickCount - inicio) / 280f);
            float suave = 1 - MathF.Pow(1 - avance, 3);
            int signo = haciaAtras ? 1 : -1;
            desde.Left = (int)(signo * Ancho * suave);
            hacia.Left = (int)(-signo * Ancho * (1 - suave));
            ClientSize = new Size(Ancho, (int)(altoInicial + (altoFinal - altoInicial) * suave));
            // When the animation finishes, the handler unhooks itself, hides the old panel and
            // snaps the new one to x = 0. It then focuses the first field if the target is step 1
            // or step 2.
            if (avance >= 1f)
            {
                _animador.Stop();
                _animador.Tick -= Paso;
                desde.Visible = false;
                hacia.Left = 0;
                if (hacia == _paso2) _correo.Caja.Focus();
                if (hacia == _paso1) _despacho.Caja.Focus();
            }
        }
        _animador.Tick += Paso;
        _animador.Start();
    }
}
