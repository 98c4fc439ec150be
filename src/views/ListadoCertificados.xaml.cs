/*
 * Certificate list window. After its XAML loads, it binds to a new ListadoCertificadosViewModel
 * created for each window instance.
 */
using System.Windows;
using CertiControl.viewmodel;

namespace CertiControl.views
{
    /// <summary>
    /// Interaction logic for ListadoCertificados.xaml
    /// </summary>
    public partial class ListadoCertificados : Window
    {
        public ListadoCertificados()
        {
            InitializeComponent();
            DataContext = new ListadoCertificadosViewModel();
        }
    }
}
