using System.Reflection;
using System.Windows.Forms;

namespace QuadeNia.Tests;

/// <summary>Lo que las pruebas de la ventana necesitan: un hilo STA con su bucle y los campos privados.</summary>
internal static class Ui
{
    /// <summary>Corre la prueba en un hilo STA propio y relanza lo que falle dentro.</summary>
    public static void EnSta(Action prueba)
    {
        Exception? fallo = null;
        var hilo = new Thread(() =>
        {
            try { prueba(); }
            catch (Exception ex) { fallo = ex; }
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        hilo.Join();
        if (fallo != null) throw new Exception("Fallo en el hilo de la interfaz", fallo);
    }

    /// <summary>Bombea mensajes hasta que se cumple la condición o pasa el plazo.</summary>
    public static bool Esperar(Func<bool> condicion, int ms = 5000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condicion())
        {
            if (DateTime.UtcNow > fin) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static T Campo<T>(object objeto, string nombre) =>
        (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto)!;

    /// <summary>Todos los controles bajo uno, a cualquier profundidad.</summary>
    public static IEnumerable<Control> Todos(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

    /// <summary>Un clic como el del ratón: el evento Click del control.</summary>
    public static void Clic(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });
}
