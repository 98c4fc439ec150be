/*
 * Community list window. It shows the communities stored in the local database and activates or
 * deactivates the certificate of the ticked ones through App.CertificadoService, showing each
 * progress message of the service in the status line.
 */
using System.Windows;
using CertiControl.controller;
using CertiControl.model;

namespace CertiControl.views
{
    /// <summary>
    /// Interaction logic for ListadoComunidades.xaml
    /// </summary>
    public partial class ListadoComunidades : Window
    {
        ComunidadController comunidadController = new ComunidadController();

        public ListadoComunidades()
        {
            InitializeComponent();
            App.CertificadoService.MensajeEnviado += (s, e) => MensajeEstado(e.Mensaje);
            CargarComunidades();
        }

        private void CargarComunidades()
        {
            dgComunidades.ItemsSource = comunidadController.LoadComunidadesFromDB();
        }

        private void CambiarEstado(bool activar)
        {
            var seleccionadas = ((List<ComunidadesModel>)dgComunidades.ItemsSource).Where(c => c.IsSelected).ToList();
            if (seleccionadas.Count == 0)
            {
                MessageBox.Show("Debe seleccionar al menos 1 comunidad", Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resultado = App.CertificadoService.ChangeStatus(seleccionadas, activar);
            MessageBox.Show(resultado.Item2, Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK,
                resultado.Item1 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            CargarComunidades();
        }

        private void btnActivar_Click(object sender, RoutedEventArgs e)
        {
            CambiarEstado(true);
        }

        private void btnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            CambiarEstado(false);
        }

        private void btnCertificados_Click(object sender, RoutedEventArgs e)
        {
            new ListadoCertificados { Owner = this }.ShowDialog();
        }

        private void btnSalir_Click(object sender, RoutedEventArgs e)
        {
            Main.CloseApplication();
        }

        private void MensajeEstado(string mensaje)
        {
            lblEstado.Content = mensaje;
            // Repinta el mensaje antes de seguir, como en la ventana de inicio.
            lblEstado.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
