/*
 * Exposes the stored connection settings as static members backed by one SesionAlmacen over
 * sesion.json under the local application data folder. Reads go through Almacen.Ver and writes
 * through Almacen.Cambiar. The credentials are a mandatory change, while the cursor, the
 * fingerprints and clearing the key are not. The key is encrypted with DPAPI for the current
 * Windows user and stored as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuadeNia.Nucleo
{
    // Datos de acceso del cliente de API. La clave se guarda cifrada con DPAPI,
    // ligada al usuario actual de Windows.
    public static class Sesion
    {
        private static readonly string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeNia");
        private static readonly string RutaConfig = Path.Combine(Carpeta, "sesion.json");
        private static readonly SesionAlmacen Almacen = new SesionAlmacen(RutaConfig, null);

        public static string Subdominio => Almacen.Ver().Subdominio;

        public static string Correo => Almacen.Ver().Correo;

        public static string DominioBase => Almacen.Ver().DominioBase ?? "elvinex360.com";

        public static Uri UrlBase
        {
            get
            {
                DatosSesion datos = Almacen.Ver();
                if (string.IsNullOrWhiteSpace(datos.Subdominio))
                    return null;
                return new Uri("https://" + datos.Subdominio + "." + (datos.DominioBase ?? "elvinex360.com"));
            }
        }

        public static string CursorCambios
        {
            get => Almacen.Ver().CursorCambios;
            set => Almacen.Cambiar(d => d.CursorCambios = value, false);
        }

        public static string HuellaExpedientes(string sistema)
        {
            Dictionary<string, string> huellas = Almacen.Ver().HuellasExpedientes;
            if (huellas == null || !huellas.TryGetValue(sistema, out string huella))
                return null;
            return huella;
        }

        public static void GuardarHuellaExpedientes(string sistema, string huella)
        {
            Almacen.Cambiar(d =>
            {
                // A new dictionary is built because Copia is a shallow MemberwiseClone, and adding
                // to the shared one would alter the current data in place.
                var huellas = d.HuellasExpedientes == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(d.HuellasExpedientes);
                huellas[sistema] = huella;
                d.HuellasExpedientes = huellas;
            }, false);
        }

        public static void Guardar(string subdominio, string correo, string clave)
        {
            // subdominio, correo and clave must not be null, since Trim is called on each.
            string protegida = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(clave.Trim()), null, DataProtectionScope.CurrentUser));
            Almacen.Cambiar(d =>
            {
                // Because this change is mandatory, a failed write throws and leaves the in-memory
                // data unchanged.
                d.Subdominio = subdominio.Trim().ToLowerInvariant();
                d.Correo = correo.Trim().ToLowerInvariant();
                d.ClaveProtegida = protegida;
            }, true);
        }

        public static string LeerClave()
        {
            string protegida = Almacen.Ver().ClaveProtegida;
            if (string.IsNullOrEmpty(protegida))
                return null;
            // Any decode or decrypt failure, such as bad Base64 or data protected for another
            // user, returns null and so makes Configurada false.
            try
            {
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(protegida), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return null;
            }
        }

        public static bool Configurada =>
            !string.IsNullOrWhiteSpace(Subdominio) && !string.IsNullOrWhiteSpace(Correo) && LeerClave() != null;

        public static void BorrarClave()
        {
            Almacen.Cambiar(d => d.ClaveProtegida = null, false);
        }

        /// <summary>
        /// After this, non-mandatory changes update memory only, until a mandatory change writes
        /// the file again.
        /// </summary>
        public static void Borrar()
        {
            Almacen.Borrar();
        }
    }
}
