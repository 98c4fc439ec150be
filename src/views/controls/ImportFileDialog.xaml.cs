/*
 * Dialog that asks for a .pfx/.p12 file, its password and a descriptive name. Importar closes it
 * with DialogResult true once a file has been chosen; Cancelar closes it with false.
 */
using System.Windows;
using CertiControl.model;
using Microsoft.Win32;

namespace CertiControl.views.controls
{
    /// <summary>
    /// Interaction logic for ImportFileDialog.xaml
    /// </summary>
    public partial class ImportFileDialog : Window
    {
        public string SelectedFilePath { get; private set; } = string.Empty;
        public string Password { get; private set; } = string.Empty;
        public string NombreDescription { get; private set; } = string.Empty;

        public ImportFileDialog()
        {
            InitializeComponent();
        }

        private void btnExaminar_Click(object sender, RoutedEventArgs e)
        {
            var dialogo = new OpenFileDialog { Filter = "Certificados (*.pfx;*.p12)|*.pfx;*.p12" };
            if (dialogo.ShowDialog() == true)
            {
                txtFichero.Text = dialogo.FileName;
            }
        }

        private void btnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtFichero.Text))
            {
                MessageBox.Show("Debe seleccionar un fichero de certificado", Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SelectedFilePath = txtFichero.Text;
            Password = txtPassword.Password;
            NombreDescription = txtNombre.Text;
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
