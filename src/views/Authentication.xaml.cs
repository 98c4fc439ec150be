/*
 * Login window that checks the entered e-mail and password locally, passes them to the
 * Authenticator, and on success runs the community load and replaces itself with the community
 * list. All errors found before the request are gathered into one message, so the user sees them
 * together. The password can be shown in plain text by swapping between a PasswordBox and a
 * TextBox that hold the same value.
 */
using System;
using System.Windows;
using CertiControl.controller;
using CertiControl.model;

namespace CertiControl.views
{
    /// <summary>
    /// Interaction logic for authentication.xaml
    /// </summary>
    public partial class authentication : Window
    {
        Authenticator authenticator = new Authenticator();
        public authentication()
        {
            InitializeComponent();
        }

        private void btnAcceder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mail = txtUsuario.Text;
                var password = txtPassword.Password;
                var mensajeErr = "";

                // Trim makes a name made only of spaces count as missing, and the e-mail format is
                // checked only when a name was given. For example, an empty name with an empty
                // password gives two lines, and a malformed address with a password gives one.
                if (mail.Trim().Length <= 0)
                {
                    mensajeErr += "- Debe proporcionar el nombre de usuario\n";
                }
                else
                {
                    mensajeErr = (!Authenticator.IsValidEmail(mail) ? "- El e-mail proporcionado no es válido\n" : "");
                }
                if (password.Trim().Length <= 0)
                {
                    mensajeErr += "- Debe proporcionar el password de su cuenta de Talmevik\n";
                }

                if (mensajeErr.Length > 0)
                {
                    MessageBox.Show($"No se ha podido realizar el inicio de sesión por la siguiente razón:\n\n{mensajeErr}", Constantes.Modales.TITLE_LOGIN, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Because validation has passed, the server is called only with a non-blank,
                // well-formed e-mail and a non-blank password.
                var loggedIn = authenticator.Login(mail, password);

                // Salir si no hay conexión a internet
                if (!authenticator.ConexionInternet)
                {
                    // Without a connection the window stays open, and no message is shown here.
                    return;
                }

                if (loggedIn)
                {
                    var userName = UserSettings.GetValue("Name");
                    MessageBox.Show($"Bienvenido/a de nuevo, {userName}\n\nAl cerrarse este mensaje se actualizarán las comunidades disponibles en Talmevik con el certificado digital asociado\n\nEste proceso puede tardar unos minutos dependiendo de su conexión a internet", Constantes.Modales.TITLE_LOGIN, MessageBoxButton.OK, MessageBoxImage.Information);
                    ComunidadController comunidadController = new ComunidadController();
                    comunidadController.Load();

                    // The list window is shown before this one closes, so there is never a moment
                    // with no open windows and the application does not shut down.
                    this.Hide();
                    ListadoComunidades lista = new ListadoComunidades();
                    lista.Show();

                    this.Close();

                }
                else
                {
                    MessageBox.Show("El usuario y/o la contraseña es incorrecta", Constantes.Modales.TITLE_LOGIN, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se ha podido realizar el inicio de sesión por el siguiente motivo:{Constantes.Helpers.DOUBLE_CR}{ex.Message}", Constantes.Modales.TITLE_LOGIN, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSalir_Click(object sender, RoutedEventArgs e)
        {
            Main.CloseApplication();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With WindowStyle None there is no title bar, so dragging anywhere on the window
            // moves it; DragMove throws unless the left button is down, which is why the state is
            // checked.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private void tbShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the current password into the visible box before swapping which control is
            // shown.
            tbRevealedPassword.Text = txtPassword.Password;
            tbRevealedPassword.Visibility = Visibility.Visible;
            txtPassword.Visibility = Visibility.Collapsed; // Oculta el PasswordBox
        }

        private void tbShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            // Actualiza el PasswordBox para mantener sincronizado su valor con el contraseña revelada.
            txtPassword.Password = tbRevealedPassword.Text;
            tbRevealedPassword.Visibility = Visibility.Collapsed; // Oculta el TextBox de texto simple
            txtPassword.Visibility = Visibility.Visible; // Hace visible del PasswordBox 
        }
    }
}
