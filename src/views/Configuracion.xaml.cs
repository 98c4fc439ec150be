/*
 * Settings window for the automatic uninstall of certificates. The stored values are read in the
 * constructor, put into the controls when the window loads, and written back on save after the
 * minutes are adjusted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CertiControl.model;
using System.Text.RegularExpressions;
using CertiControl.controller;

namespace CertiControl.views
{
    /// <summary>
    /// Interaction logic for Configuracion.xaml
    /// </summary>
    public partial class Configuracion : Window
    {
        UserSetting userSettings = new();
        private bool enabledAutoDisabled = false;
        /// <summary>
        /// 30 is the fallback used whenever no minute value is stored.
        /// </summary>
        private int autoMinutes = 30;

        public Configuracion()
        {
            InitializeComponent();
            userSettings = UserSettings.LoadConfiguration();

            // Only the string "1" turns the option on; any other stored value, including null,
            // reads as off.
            enabledAutoDisabled = userSettings.DisabledCertAutomatic == "1";
            autoMinutes = userSettings.MinutesBeforeAutomaticDisable != null ? userSettings.MinutesBeforeAutomaticDisable.Value : 30;  
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void uninstalMinutes_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text that contains any non-digit; pasted text is not seen here, and
            // btnGuardar_Click saves 30 for one with a non-digit.
            e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Valores por defecto
            txtUninstalMinutes.Text = autoMinutes.ToString();
            chkDesinstalarAutomatico.IsChecked = enabledAutoDisabled;
        }

        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Empty input, or pasted text with a non-digit, saves 30 and a single "0" saves 1; any
            // other digits are saved as typed, so "45" is saved as 45.
            if (String.IsNullOrEmpty(txtUninstalMinutes.Text) || new Regex("[^0-9]+").IsMatch(txtUninstalMinutes.Text))
            {
                txtUninstalMinutes.Text = "30";
            }

            if (txtUninstalMinutes.Text == "0")
            {
                txtUninstalMinutes.Text = "1";
            }

            userSettings.DisabledCertAutomatic = chkDesinstalarAutomatico.IsChecked.GetValueOrDefault() ? "1" : "0";
            userSettings.MinutesBeforeAutomaticDisable = int.Parse(txtUninstalMinutes.Text);

            UserSettings.SaveConfiguration(userSettings);
            _ = System.Windows.MessageBox.Show("La configuración se ha guardado correctamente",
               Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Information);

            this.Close();
        }
    }
}
