/*
 * Backs the certificate list window. It loads certificates through the Certificado controller's
 * static loader into ocCertificados and copies them into FilteredItems, which the view binds to
 * and which SearchText narrows on every change. Commands wrap the private handlers. Import, delete
 * and status changes call the controller or App.CertificadoService, and then Refresh rebuilds both
 * collections from the loader. A DispatcherTimer, configured from user settings in
 * LoadConfiguration, fires once after the configured minutes and uninstalls every active
 * certificate; imports and confirmed status changes restart it. Everything runs on the UI thread,
 * so timer ticks and message boxes share the dispatcher with user commands.
 */
using CertiControl.Commands;
using CertiControl.controller;
using CertiControl.model;
using static CertiControl.model.Constantes;
using CertiControl.views;
using CertiControl.views.controls;
using MessageBox = System.Windows.MessageBox;

using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Threading;

namespace CertiControl.viewmodel
{
    /// <summary>
    /// Change notifications go through OnPropertyChanged. FilteredItems and SearchText raise one on
    /// every assignment, but Certificados and TiempoRestanteTexto raise none themselves, so code
    /// that sets them must raise the event explicitly, as CalculateRemainingTime does.
    /// </summary>
    internal class ListadoCertificadosViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// controller class, to manage certificates
        /// </summary>
        Certificado CertificadoController = new Certificado();

        /// <summary>
        /// Properties to manage certificates
        /// ocCertificados: contains all certificates
        /// _filteredItems: contains the certificates filtered by search text
        /// </summary>

        private ObservableCollection<CertificadoModel> ocCertificados = new ObservableCollection<CertificadoModel>();

        /// <summary>
        /// Always replaced, never changed in place: FilterItems and Refresh assign a new
        /// collection, so the setter fires and the view rebinds to the new list.
        /// </summary>
        private ObservableCollection<CertificadoModel> _filteredItems = new ObservableCollection<CertificadoModel>();
        public ObservableCollection<CertificadoModel> FilteredItems
        {
            get => _filteredItems;
            set
            {
                _filteredItems = value;
                OnPropertyChanged(nameof(FilteredItems));
            }
        }

        /// <summary>
        /// _searchText: contains the search text
        /// </summary>
        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Filtering runs right after the new text is stored, so every change bound to this
                // property rebuilds FilteredItems from ocCertificados.
                FilterItems();
            }
        }

        /// <summary>
        /// FilterItems: filter the certificates by search text
        /// </summary>
        private void FilterItems()
        {
            // Null or empty text resets the view to the full list. It takes a fresh copy, so later
            // filtering never changes ocCertificados itself.
            if (string.IsNullOrEmpty(SearchText))
            {
                FilteredItems = new ObservableCollection<CertificadoModel>(ocCertificados);
                return;
            }

            // Matching is case-insensitive substring containment across five fields, and an item
            // is kept if any field matches. For example, the search "arc" keeps a certificate
            // whose CN is "GARCIA", because "garcia" contains "arc". Each field is lowered
            // directly, so all five must be non-null on every certificate.
            var filtered = ocCertificados.Where(item =>
                item.Subject.ToLower().Contains(SearchText?.ToLower() ?? "") ||
                item.CN.ToLower().Contains(SearchText?.ToLower() ?? "") ||
                item.SN.ToLower().Contains(SearchText?.ToLower() ?? "") ||
                item.SerialNumber.ToLower().Contains(SearchText?.ToLower() ?? "") ||
                item.Issuer.ToLower().Contains(SearchText?.ToLower() ?? "")
            );

            FilteredItems = new ObservableCollection<CertificadoModel>(filtered);
        }

        /// <summary>
        /// userSettings: user settings
        /// </summary>
        UserSetting userSettings = new UserSetting();

        /// <summary>
        /// properties to manage automatic uninstall
        /// </summary>
        public bool automaticUninstall { get; set; }
        /// <summary>
        /// Interval of the uninstall timer in minutes, from user settings or 30 when unset. It is
        /// read only when the timer starts, so changing it does not affect a timer already running.
        /// </summary>
        public int automaticUninstallMinutes { get; set; }
        /// <summary>
        /// Countdown text for the view. It has a plain auto-property setter, so the view sees
        /// changes only through the explicit OnPropertyChanged calls that follow each assignment.
        /// </summary>
        public string TiempoRestanteTexto { get; set; } 

        /// <summary>
        /// Decremented by one second on each CalculateRemainingTime call that passes the
        /// running-timer check.
        /// </summary>
        private TimeSpan _automaticUninstallTimeRemaining;
        /// <summary>
        /// Drives the automatic uninstall. InitThreadAutomaticUninstall starts it with an interval
        /// of automaticUninstallMinutes, and AutomaticUninstall stops it after its first tick.
        /// </summary>
        private DispatcherTimer uninstallTimer;
        /// <summary>
        /// Its enabled state, together with uninstallTimer's, decides whether
        /// CalculateRemainingTime counts down or resets the text to zero.
        /// </summary>
        private DispatcherTimer timeRemainingTimer;

        /// <summary>
        /// ICommand: commands to manage actions view
        /// </summary>
        public ICommand RefreshCommand { get; }
        public ICommand ImportCertificateCommand { get; }
        public ICommand ChangeCertificateStatusCommand { get; set; }
        public ICommand ConfiguracionCommand { get; set; }
        public ICommand DeleteCertificateCommand { get; set; }
        public ICommand UnselectAllCommand { get; set; }
        public ICommand SelectAllCommand { get; set; }

        /// <summary>
        /// check if certificates are installed
        /// </summary>
        private bool CertificatesInstalled { get; set; }

        /// <summary>
        /// constructor for ListadoCertificadosViewModel
        /// </summary>
        public ListadoCertificadosViewModel()
        {
            // Loads the list before the commands are built, so FilteredItems is already filled
            // when the view first binds. Refresh does not use its argument.
            Refresh(true);
            RefreshCommand = new RelayCommand(Refresh, null);
            ImportCertificateCommand = new RelayCommand(ImportCertificate, null);
            ChangeCertificateStatusCommand = new RelayCommand(CertificateStatus, null);
            UnselectAllCommand = new RelayCommand(UnselectAll, null);
            SelectAllCommand = new RelayCommand(SelectAll, null);
            DeleteCertificateCommand = new RelayCommand(DeleteCertificate, null);
            ConfiguracionCommand = new RelayCommand(OpenConfiguracion, null);
            CertificatesInstalled = false;
            // Both timers must exist before LoadConfiguration below, because
            // InitThreadAutomaticUninstall reads uninstallTimer.IsEnabled and would fail on a null
            // field.
            uninstallTimer = new DispatcherTimer();
            uninstallTimer.Tick += (s, e) => AutomaticUninstall();
            timeRemainingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timeRemainingTimer.Tick += (s, e) => CalculateRemainingTime();
            TiempoRestanteTexto = "Tiempo restante: 00:00:00";

            // LoadConfiguration already calls InitThreadAutomaticUninstall. The next call
            // therefore finds the timer either running or turned off and returns without starting
            // it again.
            LoadConfiguration();
            InitThreadAutomaticUninstall();
        }

        /// <summary>
        /// LoadConfiguration: load user configuration
        /// </summary>
        public void LoadConfiguration()
        {
            // Re-reads stored settings on every call. Automatic uninstall is on only when
            // DisabledCertAutomatic is exactly "1", and a missing minute value falls back to 30.
            userSettings = UserSettings.LoadConfiguration();
            automaticUninstall = userSettings.DisabledCertAutomatic == "1";
            automaticUninstallMinutes = userSettings.MinutesBeforeAutomaticDisable ?? 30;
            // Called without restart. If the setting was turned off, a running timer is stopped;
            // if it is on and the timer is already running, the timer keeps its old interval.
            InitThreadAutomaticUninstall();
            OnPropertyChanged(nameof(automaticUninstall));
            OnPropertyChanged(nameof(automaticUninstallMinutes));
        }

        /// <summary>
        /// DeleteCertificate: delete the selected certificate
        /// </summary>
        /// <param name="parameter"></param>
        private void DeleteCertificate(object parameter)
        {
            // Only a CertificadoModel parameter has any effect; any other command parameter is
            // ignored without a message.
            if (parameter is CertificadoModel cert)
            {
                int id = cert.Id;
                var result = MessageBox.Show("¿Desea eliminar el certificado " + cert.CN + "?" + Helpers.DOUBLE_CR +
                    "Esta acción es irreversible y el certificado deberá importarlo nuevamente tras su eliminación", "Eliminar certificado", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // Order is store removal by thumbprint, then Delete by id, then a reload, so
                    // the refreshed list reflects both steps.
                    App.CertificadoService.RemoveCertificate(cert.Thumbprint);
                    App.CertificadoService.Delete(id);
                    Refresh(true);

                    MessageBox.Show("El certificado ha sido eliminado correctamente", "Eliminar certificado", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("El certificado no ha sido eliminado", Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Information);
                }

            }
        }

        /// <summary>
        /// Affects only the certificates visible under the current search, so hidden ones keep
        /// their IsSelected value.
        /// </summary>
        private void UnselectAll(object parameter)
        {
            foreach (CertificadoModel cert in FilteredItems)
            {
                cert.IsSelected = false;
                OnPropertyChanged(nameof(CertiControl.model.CertificadoModel.IsSelected));
            }
        }

        /// <summary>
        /// Like UnselectAll but sets the flag. CertificateStatus also reads only FilteredItems, so
        /// a bulk action applies to what the search currently shows.
        /// </summary>
        private void SelectAll(object parameter)
        {
            foreach (CertificadoModel cert in FilteredItems)
            {
                cert.IsSelected = true;
                OnPropertyChanged(nameof(CertiControl.model.CertificadoModel.IsSelected));
            }
        }
        /// <summary>
        /// OpenConfiguracion: open configuration window
        /// </summary>
        /// <param name="parameter"></param>
        private void OpenConfiguracion(object parameter)
        {
            Configuracion viewConfiguracion = new Configuracion();
            // ShowDialog blocks until the configuration window closes.
            viewConfiguracion.ShowDialog();
            LoadConfiguration();
        }

        ///<summary>
        /// ListadoCertificado: properties to manage certificates
        /// </summary>
        public ObservableCollection<CertificadoModel> Certificados
        {
            // Refresh assigns the backing field directly instead of going through this property,
            // and this setter raises no change event.
            get => ocCertificados;
            set => ocCertificados = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// ImportCertificate: import certificate from file
        /// </summary>
        /// <param name="parameter"></param>
        private void ImportCertificate(object parameter)
        {
            CertiControl.views.controls.ImportFileDialog importDialog = new CertiControl.views.controls.ImportFileDialog();
            bool? result = importDialog.ShowDialog();

            // The dialog's path, password and descriptive name are read only when it returns true;
            // cancelling leaves everything unchanged.
            if (result == true)
            {
                var filePath = importDialog.SelectedFilePath;
                var password = importDialog.Password;
                var nombreDescription = importDialog.NombreDescription;

                // The controller returns a tuple: Item1 is success, and Item2 is the message shown
                // in either case.
                var importResult = CertificadoController.InstalarCertificado(filePath, password, nombreDescription);

                if (importResult.Item1)
                {
                    MessageBox.Show(importResult.Item2, Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Information);
                    importDialog.Close();
                    Refresh(true);
                    // Restarting gives the newly imported certificate a full interval before
                    // automatic uninstall. When automatic uninstall is off, the call just returns.
                    InitThreadAutomaticUninstall(true);
                }
                else
                {
                    MessageBox.Show(importResult.Item2, Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// InitThreadAutomaticUninstall: init timer to check automatic uninstall
        /// </summary>
        /// <param name="restart"></param>
        private void InitThreadAutomaticUninstall(bool restart = false)
        {
            // Decisions in order. If the feature is off, any running timer is stopped. If restart
            // is set, the timer is stopped so it starts again from zero. If it is still running
            // without a restart, it is left alone. For example, with 30 minutes and restart true,
            // a timer 20 minutes in is stopped and started again, so the tick now fires 30 minutes
            // from this call.
            if (!automaticUninstall && uninstallTimer.IsEnabled)
            {
                uninstallTimer.Stop();
                return;
            }

            if (!automaticUninstall)
            {
                return;
            }

            if (restart)
            {
                if (uninstallTimer.IsEnabled)
                {
                    uninstallTimer.Stop();
                }
            }

            if (uninstallTimer.IsEnabled)
            {
                return;
            }

            // The interval is applied on each start, so a new automaticUninstallMinutes value
            // takes effect only at the next start or restart.
            uninstallTimer.Interval = TimeSpan.FromMinutes(automaticUninstallMinutes);
            uninstallTimer.Start();
            _automaticUninstallTimeRemaining = uninstallTimer.Interval;
            timeRemainingTimer.Start();
        }

        /// <summary>
        /// CalculateRemainingTime: calculate remaining time for automatic uninstall
        /// </summary>
        private void CalculateRemainingTime()
        {
            // With either timer stopped, the text resets to zero and the countdown stops.
            // Otherwise one second is subtracted and formatted from the Hours, Minutes and Seconds
            // components; for example, 00:30:00 becomes "00:29:59".
            if (!uninstallTimer.IsEnabled || !timeRemainingTimer.IsEnabled)
            {
                TiempoRestanteTexto = "Tiempo restante: 00:00:00";
                OnPropertyChanged(nameof(TiempoRestanteTexto));
                timeRemainingTimer.Stop();
                return;
            }
            _automaticUninstallTimeRemaining = _automaticUninstallTimeRemaining.Add(TimeSpan.FromSeconds(-1));
            TiempoRestanteTexto = $"Tiempo restante: {_automaticUninstallTimeRemaining.Hours:D2}:{_automaticUninstallTimeRemaining.Minutes:D2}:{_automaticUninstallTimeRemaining.Seconds:D2}";
            OnPropertyChanged(nameof(TiempoRestanteTexto));
        }

        /// <summary>
        /// AutomaticUninstall: uninstall certificates automatically
        /// </summary>
        private void AutomaticUninstall()
        {
            // Only certificates with Activado true are passed to ChangeStatus with false, which
            // removes each one from the store by thumbprint.
            List<CertificadoModel> certificates = ocCertificados.Where(c => c.Activado).ToList();

            // If nothing is active, nothing changes and no message is shown, but the timer is
            // still stopped below.
            if (certificates.Count() > 0) { 
                App.CertificadoService.ChangeStatus(certificates, false);
                Refresh(true);
                OnPropertyChanged(nameof(CertificadoModel.Activado));

                MessageBox.Show("Los certificados activos han sido desinstalados automáticamente con éxito", 
                    "Estado de certificado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Stopping makes the uninstall run once. It runs again only after
            // InitThreadAutomaticUninstall is called from an import, a status change or
            // LoadConfiguration.
            uninstallTimer.Stop();
        }

        /// <summary>
        /// RestartThreadAutomaticUninstall: restart timer to check automatic uninstall
        /// </summary>
        private void RestartThreadAutomaticUninstall()
        {
            // Same effect as InitThreadAutomaticUninstall(true): stopping first lets the call
            // reach the start path with the current interval.
            if (uninstallTimer.IsEnabled)
            {
                uninstallTimer.Stop();
            }

            InitThreadAutomaticUninstall();
        }

        /// <summary>
        /// CertificateStatus: change certificate status
        /// </summary>
        /// <param name="parameter"></param>
        private void CertificateStatus(object parameter)
        {
            bool newStatus = false;
            // Starts at 1 for the single-certificate path, which does not recount.
            int selectedCertificates = 1;
            string sMensaje = "Se va a proceder a "; 
            List<CertificadoModel> certificadosSeleccionados = new List<CertificadoModel>();

            // The parameter picks the mode. Text or a bool that parses as a boolean applies that
            // status to every ticked, visible certificate. A CertificadoModel applies its own
            // Activado value to that one certificate. For example, "true" with three ticked rows
            // asks to install 3 certificates, and a CertificadoModel whose Activado is false asks
            // to uninstall just that one.
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool result))
            {
                newStatus = result;
                certificadosSeleccionados = FilteredItems.Where(c => c.IsSelected).ToList();
                selectedCertificates = certificadosSeleccionados.Count();
            }

            if (parameter is CertificadoModel cert)
            {
                newStatus = cert.Activado;
                // Looks up the certificate by Id in FilteredItems, so the list holds the visible
                // instance with that Id.
                certificadosSeleccionados = FilteredItems.Where(c => c.Id == cert.Id).ToList();
            }

            sMensaje += newStatus == true ? "instalar" : "desinstalar";
            sMensaje += selectedCertificates == 1 ? " el certificado seleccionado" : " los " + selectedCertificates.ToString() + " certificados seleccionados";
            sMensaje += Helpers.DOUBLE_CR + "¿Desea continuar?";

            // Zero happens only on the boolean path when no visible row is ticked; the
            // confirmation dialog is then skipped.
            if (selectedCertificates == 0)
            {
                MessageBox.Show("Debe seleccionar al menos 1 certificado",
                                        Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            else if (MessageBox.Show(sMensaje,
                                        "Estado certificados", MessageBoxButton.YesNo,
                                        MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Only the message part of the service result is used; it concatenates one line
                // per certificate processed.
                string sResultChangeStatus = App.CertificadoService.ChangeStatus(certificadosSeleccionados, newStatus).Item2;
                sMensaje += sResultChangeStatus;


                // Clears selection on the processed instances before Refresh replaces both
                // collections with newly loaded objects.
                certificadosSeleccionados.ForEach(c =>
                {
                    c.IsSelected = false;
                });

                Refresh(true);
                OnPropertyChanged(nameof(CertificadoModel.Activado));

                MessageBox.Show("Resultado del proceso: " + Helpers.DOUBLE_CR + sResultChangeStatus,
                    "Estado de certificado", MessageBoxButton.OK, MessageBoxImage.Information);

                // Restarts the uninstall countdown from the full interval after every confirmed
                // change.
                InitThreadAutomaticUninstall(true);
            }
        }

        /// <summary>
        /// Refresh: refresh certificates list
        /// </summary>
        /// <param name="parameter"></param>
        private void Refresh(object parameter)
        {
            // Both collections come from the same loaded list, and the current search is applied
            // again, so the list keeps matching what SearchText shows.
            List<CertificadoModel> certificados = Certificado.LoadCertificadosTalmevik();
            ocCertificados = new ObservableCollection<CertificadoModel>(certificados);
            FilterItems();
        }
    }
}
