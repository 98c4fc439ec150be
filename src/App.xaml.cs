/*
 * Builds the dependency container, then on startup creates the SQLite database under the
 * application data folder, turns it to WAL journal mode and publishes the two services as static properties for the
 * windows to use. The container is built in the constructor, before OnStartup runs, so the
 * services can be resolved as soon as startup begins. OnStartup also opens a separate context of
 * its own, which is used for schema creation and the WAL setting and is kept until exit. On exit that kept
 * context checkpoints the write-ahead log and is disposed, so all pending changes end up in the
 * single database file. EnsureCreated only builds the schema when the file is absent and leaves an
 * existing file as it is.
 */
using System.Data;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using CertiControl.services;
using CertiControl.repositorio;
using CertiControl.model;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using CertiControl.views;


namespace CertiControl
{
    public partial class App : Application
    {
        private IServiceProvider? _serviceProvider;
        private FincaDataContext? context;

        /// <summary>
        /// null! only silences the nullable warning; until OnStartup assigns them, these properties
        /// hold null.
        /// </summary>
        public static CertificadoService CertificadoService { get; private set; } = null!;
        public static ComunidadService ComunidadService { get; private set; } = null!;
        private string appDataPath = string.Empty;
        private string databasePath = string.Empty;

        private static readonly object _dbLock = new object();

        /// <summary>
        /// Sets the database path before ConfigureServices runs, because the context options lambda
        /// reads databasePath whenever the container creates a context.
        /// </summary>
        public App()
        {
            appDataPath = Constantes.APP_DATAPATH;
            databasePath = Path.Combine(appDataPath, "certicontrol.db");

            try
            {
                // Configuración de servicios
                var services = new ServiceCollection();
                ConfigureServices(services);
                _serviceProvider = services.BuildServiceProvider();
            }
            catch (Exception ex)
            {
                // A failure here overwrites the log file with the full exception and is shown to
                // the user; the exception is not rethrown.
                File.WriteAllText(Constantes.LOG_FILENAME, ex.ToString());
                MessageBox.Show($"Error al inicializar la base de datos: {ex.Message}",
                Constantes.Modales.TITLE_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Each context built by the container opens certicontrol.db in the application data
            // folder, the same file that OnStartup opens.
            services.AddDbContext<FincaDataContext>(options =>
            options.UseSqlite($"Data Source={databasePath};"), ServiceLifetime.Scoped
            );

            services.AddScoped<CertificadoService>();
            services.AddScoped<ComunidadService>();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            var appDataPath = Constantes.APP_DATAPATH;
            // Creates the folder if it is missing, because SQLite does not create missing
            // directories for its database file and opening would fail on the first run.
            Directory.CreateDirectory(appDataPath);

            // Ruta a la base de datos SQLite en %APPDATA%
            var databasePath = Path.Combine(appDataPath, "certicontrol.db");

            // Configuración del contexto usando SQLite
            var optionsBuilder = new DbContextOptionsBuilder<FincaDataContext>()
                .UseSqlite($"Data Source={databasePath}");

            // Creación del contexto
            context = new FincaDataContext(optionsBuilder.Options);

            // Crear la base de datos si no existe
            context.Database.EnsureCreated();
            CheckDatabase(context);

            // Inicializar la base de datos SQLite (modo WAL)
            DbInitializer.Initialize(context);

            // Obtener instancias de los servicios
            CertificadoService = _serviceProvider!.GetRequiredService<CertificadoService>();
            // Both services are resolved from the root provider rather than from a scope, so each
            // instance lasts for the whole run and is shared through the static properties.
            ComunidadService = _serviceProvider!.GetRequiredService<ComunidadService>();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // context is null only if OnStartup never reached the point where it is created.
            if (context != null)
            {
                // Dispose closes the connection. Needed for SQLite connections
                var connection = context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (var cmd = connection.CreateCommand())
                {
                    // A FULL checkpoint copies every committed page from the write-ahead log back
                    // into certicontrol.db, so the file is complete on its own once the app exits.
                    cmd.CommandText = "PRAGMA wal_checkpoint(FULL);";
                    // Any checkpoint error is ignored, so the connection is still closed and the
                    // context still disposed.
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }

                    connection.Close();
                    context.Dispose();
                }
            }
        }


        private void CheckDatabase(FincaDataContext fincaDataContext)
        {
            var expectedColumnsByTable = new Dictionary<string, Dictionary<string, string>>
            {
                ["comunidades"] = new()
                {
                    ["FechaCaducidad"] = "TEXT DEFAULT ''",
                    ["Activado"] = "INTEGER DEFAULT 0",
                    ["Thumbprint"] = "TEXT DEFAULT ''"
                }
            };

            foreach(var table in expectedColumnsByTable)
            {
                string tableName = table.Key;
                var expectedColumns = table.Value;

                var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (var cmd = fincaDataContext.Database.GetDbConnection().CreateCommand())
                {
                    cmd.CommandText = $"PRAGMA table_info('{tableName}');";
                    fincaDataContext.Database.OpenConnection();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            existingColumns.Add(reader.GetString(1));
                        }
                    }
                }

                foreach (var col in expectedColumns)
                {
                    string columnName = col.Key;
                    string columnType = col.Value;
                    if (!existingColumns.Contains(columnName))
                    {
                        string sql = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};";
                        fincaDataContext.Database.ExecuteSqlRaw(sql);
                    }
                }
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"Error UI: {e.Exception}");
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            MessageBox.Show($"Error dominio: {ex}");
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show($"Error tarea asincrónica: {e.Exception}");
            e.SetObserved();
        }
    }
}
