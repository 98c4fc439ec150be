/*
 * Constants shared by the whole program: its data folder and log file, the titles of its message
 * boxes, text helpers and the JSON options that read every reply of the web service.
 */
using System.IO;
using System.Text.Json;

namespace CertiControl.model
{
    public static class Constantes
    {
        /// <summary>
        /// Carpeta propia del programa en los datos de aplicación del usuario.
        /// </summary>
        public static readonly string APP_DATAPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CertiControl");
        public static readonly string LOG_FILENAME = Path.Combine(APP_DATAPATH, "certicontrol.log");

        public static class Modales
        {
            public const string TITLE_COMMON = "CertiControl";
            public const string TITLE_ERROR = "CertiControl - Error";
            public const string TITLE_LOGIN = "CertiControl - Acceso";
        }

        public static class Helpers
        {
            public static readonly string DOUBLE_CR = Environment.NewLine + Environment.NewLine;
        }

        public static class Configuration
        {
            // Las respuestas del servicio web no distinguen mayúsculas en los nombres.
            public static readonly JsonSerializerOptions serializeOptions = new() { PropertyNameCaseInsensitive = true };
        }
    }
}
