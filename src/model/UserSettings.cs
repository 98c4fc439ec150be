/*
 * Settings of the signed-in user kept in one JSON file in the program's data folder: the values
 * stored by key (Fincatoken, Id, Name, Email) and the automatic uninstall configuration.
 */
using System.IO;
using System.Text.Json;

namespace CertiControl.model
{
    public class UserSetting
    {
        /// <summary>
        /// "1" activa la desinstalación automática, "0" la desactiva.
        /// </summary>
        public string? DisabledCertAutomatic { get; set; }
        public int? MinutesBeforeAutomaticDisable { get; set; }
    }

    public static class UserSettings
    {
        private static string SettingsFile => Path.Combine(Constantes.APP_DATAPATH, "settings.json");

        private static Dictionary<string, string> Read()
        {
            if (!File.Exists(SettingsFile))
            {
                return new Dictionary<string, string>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile)) ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Devuelve "" para una clave que nunca se ha guardado.
        /// </summary>
        public static string GetValue(string key)
        {
            return Read().TryGetValue(key, out var value) ? value : "";
        }

        public static void SaveValue(string key, string value)
        {
            var values = Read();
            values[key] = value;
            Directory.CreateDirectory(Constantes.APP_DATAPATH);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(values));
        }

        public static UserSetting LoadConfiguration()
        {
            return new UserSetting
            {
                DisabledCertAutomatic = GetValue(nameof(UserSetting.DisabledCertAutomatic)),
                MinutesBeforeAutomaticDisable = int.TryParse(GetValue(nameof(UserSetting.MinutesBeforeAutomaticDisable)), out int minutes) ? minutes : null
            };
        }

        public static void SaveConfiguration(UserSetting userSetting)
        {
            SaveValue(nameof(UserSetting.DisabledCertAutomatic), userSetting.DisabledCertAutomatic ?? "0");
            SaveValue(nameof(UserSetting.MinutesBeforeAutomaticDisable), userSetting.MinutesBeforeAutomaticDisable?.ToString() ?? "");
        }
    }
}
