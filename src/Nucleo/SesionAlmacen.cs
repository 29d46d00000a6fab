using System;
using System.Collections.Generic;
using System.Text.Json;

namespace QuadeNia.Nucleo
{
    public sealed class DatosSesion
    {
        public string Subdominio { get; set; }
        public string Correo { get; set; }
        public string DominioBase { get; set; }
        public string ClaveProtegida { get; set; }
        public string CursorCambios { get; set; }
        public Dictionary<string, string> HuellasExpedientes { get; set; }

        public DatosSesion Copia()
        {
            // Shallow copy: the HuellasExpedientes dictionary is the same instance in the copy and
            // the original.
            return (DatosSesion)MemberwiseClone();
        }
    }

    // sesion.json lo comparten varios procesos. La lectura se sirve de memoria;
    // cada cambio se hace sobre una copia. Un cambio obligatorio solo se acepta si llega
    // a disco; uno no obligatorio se acepta siempre y, si el archivo está ocupado,
    // queda pendiente para el siguiente guardado.
    // La escritura es sustituible para poder probarla sin disco.
    public sealed class SesionAlmacen
    {
        private readonly string _ruta;
        private readonly Action<string, string> _escribir;
        /// <summary>
        /// Volatile so Ver can return the latest reference without taking the lock.
        /// </summary>
        private volatile DatosSesion _actual;
        private volatile bool _pendiente;
        // Tras Borrar, un guardado no obligatorio de lo que aún corre de fondo no vuelve a crear el archivo.
        private volatile bool _borrada;
        private readonly object _candado = new object();

        public SesionAlmacen(string ruta, Action<string, string> escribir = null)
        {
            _ruta = ruta;
            _escribir = escribir ?? ArchivoSesion.Escribir;
        }

        public bool PendienteDeGuardar => _pendiente;

        public DatosSesion Ver()
        {
            return _actual ?? Cargar();
        }

        public void Cambiar(Action<DatosSesion> cambio, bool obligatorio = true)
        {
            lock (_candado)
            {
                // The change works on a copy, so a mandatory write that throws leaves _actual as
                // it was.
                DatosSesion copia = (_actual ?? Cargar()).Copia();
                cambio(copia);

                if (obligatorio)
                {
                    _escribir(_ruta, JsonSerializer.Serialize(copia));
                    _actual = copia;
                    _pendiente = false;
                    // Only a mandatory change clears the deleted flag and can recreate the file
                    // after Borrar.
                    _borrada = false;
                    return;
                }

                // A non-mandatory change takes effect in memory before any attempt to write it.
                _actual = copia;
                if (_borrada)
                    return;
                try
                {
                    _escribir(_ruta, JsonSerializer.Serialize(copia));
                    _pendiente = false;
                }
                catch (SesionOcupadaException)
                {
                    // Only this exception is absorbed. Any other exception from the write
                    // propagates with _actual already updated.
                    _pendiente = true;
                }
            }
        }

        public void Borrar()
        {
            // Como un cambio obligatorio: la sesión solo se olvida si el archivo deja de estar.
            lock (_candado)
            {
                // If the delete throws, nothing below runs and the in-memory session is kept.
                ArchivoSesion.Borrar(_ruta);
                _actual = new DatosSesion();
                _pendiente = false;
                _borrada = true;
            }
        }

        private DatosSesion Cargar()
        {
            lock (_candado)
            {
                // Ver calls Cargar without the lock, so another thread may have loaded it first.
                if (_actual != null)
                    return _actual;

                string json = ArchivoSesion.Leer(_ruta);
                DatosSesion datos;
                try
                {
                    // A missing file, a JSON null or invalid JSON all give an empty session
                    // instead of an error.
                    datos = json != null
                        ? JsonSerializer.Deserialize<DatosSesion>(json) ?? new DatosSesion()
                        : new DatosSesion();
                }
                catch (JsonException)
                {
                    datos = new DatosSesion();
                }

                _actual = datos;
                return datos;
            }
        }
    }
}
