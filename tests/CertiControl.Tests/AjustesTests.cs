/*
 * Tests for the user settings, the sign-in checks and database setup. They check that a saved
 * configuration reads back, that Authenticated follows the stored token, that IsValidEmail rejects
 * incomplete or display-name forms, and that DbInitializer switches a file database to WAL. The
 * settings file and the database file are created under Constantes.APP_DATAPATH.
 */
using CertiControl.controller;
using CertiControl.model;
using CertiControl.repositorio;
using Microsoft.EntityFrameworkCore;

namespace CertiControl.Tests
{
    public class AjustesTests
    {
        [Fact]
        public void UserSettingsLeeLoGuardadoYVacioParaUnaClaveNuncaGuardada()
        {
            // Both values go through SaveValue as strings, so 45 is stored as "45" and
            // LoadConfiguration parses it back to an int.
            UserSettings.SaveConfiguration(new UserSetting { DisabledCertAutomatic = "1", MinutesBeforeAutomaticDisable = 45 });

            var leida = UserSettings.LoadConfiguration();
            Assert.Equal("1", leida.DisabledCertAutomatic);
            Assert.Equal(45, leida.MinutesBeforeAutomaticDisable);
            Assert.Equal("", UserSettings.GetValue("ClaveNuncaGuardada"));
        }

        [Fact]
        public void AuthenticatedSoloConUnTokenGuardado()
        {
            var authenticator = new Authenticator();
            // An empty token must count as signed out. The key is cleared again at the end because
            // the settings file is shared with the other test classes.
            UserSettings.SaveValue("Fincatoken", "");
            Assert.False(authenticator.Authenticated());

            UserSettings.SaveValue("Fincatoken", "token");
            Assert.True(authenticator.Authenticated());
            UserSettings.SaveValue("Fincatoken", "");
        }

        [Fact]
        public void IsValidEmailRechazaUnCorreoMalFormado()
        {
            Assert.True(Authenticator.IsValidEmail("admin@fincas.example"));
            Assert.False(Authenticator.IsValidEmail("admin@"));
            // A display-name form is rejected even though it contains a valid address.
            Assert.False(Authenticator.IsValidEmail("Ana <admin@fincas.example>"));
        }

        [Fact]
        public void DbInitializerPoneLaBaseDeDatosEnModoWal()
        {
            var ruta = Path.Combine(Constantes.APP_DATAPATH, "wal.db");
            Directory.CreateDirectory(Constantes.APP_DATAPATH);
            // A file database is used instead of :memory:, because SQLite cannot put an in-memory
            // database in WAL mode.
            using var contexto = new FincaDataContext(new DbContextOptionsBuilder<FincaDataContext>().UseSqlite($"Data Source={ruta}").Options);
            contexto.Database.EnsureCreated();

            DbInitializer.Initialize(contexto);

            Assert.Equal("wal", contexto.Database.SqlQueryRaw<string>("PRAGMA journal_mode").AsEnumerable().Single());
        }
    }
}
