using System.Reflection;
using System.Windows.Forms;

namespace QuadeNia.Tests;

/// <summary>Lo que las pruebas de la ventana necesitan: un hilo STA con su bucle y los campos privados.</summary>
internal static class Ui
{
    // Un solo hilo STA para toda la interfaz de las pruebas: el contexto de sincronización de WinForms en Mono
    // queda ligado al primer hilo que lo crea.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Cola = new();

    static Ui()
    {
        // Queued actions run one at a time, in order, so an action that blocks holds up every
        // later test. As a background thread it does not keep the process alive.
        var hilo = new Thread(() => { foreach (var accion in Cola.GetConsumingEnumerable()) accion(); }) { IsBackground = true };
        // The apartment state has to be set before Start.
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
    }

    /// <summary>Lanza la acción en el hilo de la interfaz; la tarea termina con ella.</summary>
    public static Task EnStaAsync(Action accion)
    {
        var fin = new TaskCompletionSource<bool>();
        Cola.Add(() =>
        {
            // The exception is handed to the task, so EnSta's GetResult rethrows it unwrapped.
            try { accion(); fin.SetResult(true); }
            catch (Exception ex) { fin.SetException(ex); }
        });
        return fin.Task;
    }

    /// <summary>Corre la prueba en el hilo de la interfaz y relanza lo que falle dentro.</summary>
    public static void EnSta(Action prueba) => EnStaAsync(prueba).GetAwaiter().GetResult();

    /// <summary>Bombea mensajes hasta que se cumple la condición o pasa el plazo.</summary>
    public static bool Esperar(Func<bool> condicion, int ms = 5000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condicion())
        {
            // On timeout it returns false instead of throwing, so callers must assert the result.
            if (DateTime.UtcNow > fin) return false;
            // DoEvents lets timers and animations advance on this thread; the short sleep avoids a
            // busy loop.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>
    /// Only fields of the object's own type are found. A wrong name ends in a
    /// NullReferenceException.
    /// </summary>
    public static T Campo<T>(object objeto, string nombre) =>
        (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto)!;

    /// <summary>Todos los controles bajo uno, a cualquier profundidad.</summary>
    public static IEnumerable<Control> Todos(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

    /// <summary>Un clic como el del ratón: el evento Click del control.</summary>
    public static void Clic(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });
}
