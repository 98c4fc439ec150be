using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CertiControl.controller;
using CertiControl.model;
using CertiControl.views;

namespace CertiControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private DispatcherTimer timer;
        Authenticator authenticator = new Authenticator();
        ComunidadController comunidadController = new ComunidadController();

        public MainWindow()
        {
            InitializeComponent();
            lblCopy.Content = $"(c) {DateTime.Now.Year} Talmevik Software SL";
            lblVersion.Content = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            MensajeEstado("Iniciando...");

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private async void Timer_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the tick runs only once; otherwise another tick could fire while
            // the sync is being awaited.
            timer.Stop();
            try
            {
                if (!Main.IsInternetAvailable())
                {

                    MessageBox.Show("Necesita estar conectado a Internet para usar la aplicación", Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Warning);

                    Application.Current.Shutdown();
                    return;
                }

                // Comprobar autenticación y abrir vistas
                if (authenticator.Authenticated())
                {
                    MensajeEstado("Sincronizando comunidades...");
                    // Awaiting keeps the UI thread free, and the list window opens only after the
                    // sync has finished.
                    await comunidadController.MapearComunidadesFromApiToDB();
                    MensajeEstado("Sincronización finalizada");

                    var listaComunidades = new ListadoComunidades();
                    listaComunidades.Show();
                }
                else
                {
                    var login = new views.authentication();
                    login.Show();
                }
            }
            catch (IOException ioEx)
            {
                MessageBox.Show("Error de E/S: " + ioEx.Message, Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error inesperado: " + ex.Message, Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path. The next window is already shown by then, so closing the
                // splash does not end the application under the default shutdown-on-last-window
                // mode; after an error no window remains, and the application ends.
                this.Close();
            }
        }

        private void MensajeEstado(string mensaje)
        {
            lblEstado.Content = mensaje;
            // Invoking an empty action at Render priority first runs the queued work of that
            // priority and higher, including the repaint of the new text, before it returns.
            lblEstado.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); // fuerza refresco
        }
    }
}
