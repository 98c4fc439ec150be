/*
 * Installs, removes and changes the status of certificates in the current user's personal (My)
 * store, and saves community records through the injected FincaDataContext. Status changes for
 * certificates either reimport stored, encrypted certificate data or remove by thumbprint. Status
 * changes for communities first download the certificate through the API client, import it from
 * Base64 and save the resulting thumbprint on the community. Progress is reported both in the
 * returned (bool, string) tuples and through MensajeEnviado as each step happens. Each public
 * operation catches exceptions and turns them into message text instead of rethrowing.
 */
using CertiControl.controller;
using CertiControl.interfaces;
using CertiControl.model;
using static CertiControl.model.Constantes;
using CertiControl.repositorio;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;

namespace CertiControl.services
{
    /// <summary>
    /// Service class for managing certificates.
    /// Implements ICertificadoService interface to install, remove and change the status of certificates.
    /// </summary>
    public class CertificadoService : ICertificadoService
    {
        /// <summary>
        /// Event for handling message events.
        /// This event is used to send messages from the CertificadoService to subscribers.
        /// The MensajeEnviado event is raised when a message needs to be sent.
        /// </summary>
        public event EventHandler<MensajeEventArgs> MensajeEnviado;
        /// <summary>
        /// Supplied by the constructor and used to save community rows and certificate records.
        /// </summary>
        private readonly FincaDataContext _context;
        /// <summary>
        /// Created once per service instance. It provides the connectivity check and the Post call
        /// used to fetch community certificates.
        /// </summary>
        private ApiTalmevik apiTalmevik = new ApiTalmevik();
        /// <summary>
        /// Constructor for CertificadoService. Initializes the database context.
        /// </summary>
        /// <param name="context">The database context for accessing certificate data.</param>
        public CertificadoService(FincaDataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Records a new certificate in the database.
        /// </summary>
        /// <param name="certificado">The certificate to create.</param>
        public void Create(CertificadoModel certificado)
        {
            _context.Certificados.Add(certificado);
            _context.SaveChanges();
        }

        /// <summary>
        /// Deletes the record of a certificate by its unique identifier.
        /// </summary>
        /// <param name="Id">The unique identifier of the certificate to delete.</param>
        public void Delete(int Id)
        {
            var certificado = _context.Certificados.Find(Id);
            if (certificado == null) return;
            _context.Certificados.Remove(certificado);
            _context.SaveChanges();
        }

        /// <summary>
        /// Saves the details of an existing certificate.
        /// </summary>
        /// <param name="certificado">The certificate object containing updated details.</param>
        public void Update(CertificadoModel certificado)
        {
            _context.Certificados.Update(certificado);
            _context.SaveChanges();
        }

        /// <summary>
        /// Marks the community as modified and saves at once, so each call in a loop is its own
        /// SaveChanges. A save exception goes up to the caller's catch block.
        /// </summary>
        public void Update(ComunidadesModel comunidadCertificado)
        {
            _context.Comunidades.Update(comunidadCertificado);
            _context.SaveChanges();
        }


        /// <summary>
        /// Returns the recorded certificate with that identifier.
        /// </summary>
        /// <param name="Id">The unique identifier of the certificate.</param>
        /// <returns>Returns the certificate, or null when none has that identifier.</returns>
        public CertificadoModel Get(int Id)
        {
            return _context.Certificados.Find(Id)!;
        }

        /// <summary>
        /// Returns every recorded certificate.
        /// </summary>
        /// <returns>Returns the list of certificates.</returns>
        public List<CertificadoModel> GetAll()
        {
            return _context.Certificados.ToList();
        }

        /// <summary>
        /// Changes the status of certificates (active / inactive).
        /// </summary>
        /// <param name="certificados">The certificates whose status is to change.</param>
        /// <param name="newStatus">The new status (true = active, false = inactive).</param>
        /// <returns>Returns a tuple containing a boolean result and a status message.</returns>
        public (bool, string) ChangeStatus(List<CertificadoModel> certificados, bool newStatus)
        {
            var bResultado = false;
            var sMensaje = string.Empty;

            try
            {
                // Activado is set on each model before the store operation, so the in-memory flag
                // changes even if the import or removal fails. Only a successful operation leads
                // to Update, and bResultado holds the outcome of the last certificate.
                certificados.ForEach(certificate =>
                {
                    certificate.Activado = newStatus;
                    if (newStatus)
                    {
                        // Install path: Cert holds the encrypted Base64 data and Password the
                        // encrypted password, as written by ImportCertificate. The password is
                        // decrypted here, and the data is decrypted inside ImportCertificate's
                        // fromDatabase branch.
                        var addResult = this.ImportCertificate(certificate.Cert, Security.Decrypt(certificate.Password), true);
                        if(addResult.Item1)Update(certificate);
                        bResultado = addResult.Item1;
                        sMensaje += addResult.Item2;
                    }
                    else
                    {
                        // Uninstall needs only the thumbprint. A certificate already missing from
                        // the store gives a failure line, not an exception.
                        var removeResult = this.RemoveCertificate(certificate.Thumbprint);
                        if(removeResult.Item1) Update(certificate);
                        bResultado = removeResult.Item1;
                        sMensaje += removeResult.Item2;
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception ends the ForEach, so certificates after the failing one are not
                // processed. The text collected so far is kept and the exception text is added to
                // it.
                sMensaje += "Ha ocurrido una excepción: " + ex.Message + Helpers.DOUBLE_CR;
            }
            return (bResultado, sMensaje);
        }

        /// <summary>
        /// Gestiona la activación/desactivación de certificados de comunidades.
        /// </summary>
        public (bool, string) ChangeStatus(List<ComunidadesModel> comunidadesCertificado, bool newStatus)
        {
            var bResultado = false;
            var sMensaje = string.Empty;

            try
            {
                // Activation depends on the remote service, so without connectivity the method
                // returns before touching any community. Deactivation works only on the local
                // store and the database.
                if (newStatus && this.apiTalmevik.HasInternetConnection == false)
                {
                    sMensaje = "No se puede activar el certificado porque no hay conexión a Internet" + Environment.NewLine;
                    OnMensajeEnviado("No se puede activar el certificado porque no hay conexión a Internet" );
                    return (false, sMensaje);
                }
                if (newStatus)
                {
                    foreach (var item in comunidadesCertificado)
                    {
                        // Only selected communities are activated; the deactivation branch below
                        // ignores IsSelected and handles every community passed in.
                        if (item.IsSelected)
                        {
                            // Each selected community gets its own download, import and database
                            // update, one after another.
                            var azureResult = this.DescargarCertificadoFromAzure(item.Id);
                            var DownloadCertResult = azureResult.bCertDownloadResult;
                            var DownloadCert = azureResult.CertificadoAzure;
                            var bImportResult = false;
                            var idCertificateImport = "";
                            
                            // A failed connection, meaning an exception during the download, ends
                            // the loop and returns false right away. Communities already installed
                            // and saved earlier in the loop stay installed.
                            if (azureResult.bConnectionFailed)
                            {
                                OnMensajeEnviado($"Error al descargar el certificado: {azureResult.message}" );
                                return (false, $"Error al descargar el certificado: {azureResult.message}");
                            }

                            // The import runs only after a successful download that returned data.
                            // On success, Item2 of its result is the new thumbprint; otherwise it
                            // is an error message.
                            if (DownloadCertResult && DownloadCert != null)
                            {
                                OnMensajeEnviado("Importando certificado de la comunidad " + item.Nombre);
                                var resultadoInstalacion = this.ImportCertificateFromString(DownloadCert.Certificado, DownloadCert.CertificadoPWD, item.Nombre);
                                bImportResult = resultadoInstalacion.Item1;
                                idCertificateImport = resultadoInstalacion.Item2;
                            }

                            // The same checks plus a successful import. The community is marked
                            // active and its thumbprint is saved, so deactivation can find the
                            // certificate in the store later.
                            if (DownloadCertResult && DownloadCert != null && bImportResult != false)
                            {
                                item.Activado = true;
                                item.Thumbprint = idCertificateImport;
                                this.Update(item);
                                var sInstalado = "El certificado de la comunidad " + item.Nombre + " se ha instalado satisfactoriamente";
                                OnMensajeEnviado(sInstalado);
                                bResultado = true;
                                sMensaje += sInstalado + Environment.NewLine;
                            }
                            else
                            {
                                OnMensajeEnviado("No se ha podido descargar el certificado");
                                sMensaje += "No se ha podido descargar el certificado" + Environment.NewLine;
                            }
                        }
                    }
                }
                else
                {
                    comunidadesCertificado.ForEach(certificadoComunidad =>
                    {
                        // Communities with an empty thumbprint have nothing installed and are
                        // skipped.
                        if (certificadoComunidad.Thumbprint != string.Empty)
                        {
                            OnMensajeEnviado("Desinstalando certificado de la comunidad " + certificadoComunidad.Nombre );
                            var removeResult = this.RemoveCertificate(certificadoComunidad.Thumbprint);
                            if (removeResult.Item1)
                            {
                                OnMensajeEnviado("El certificado de la comunidad " + certificadoComunidad.Nombre + " se ha desinstalado satisfactoriamente");
                                certificadoComunidad.Activado = newStatus;
                                // Clearing the thumbprint before saving means the next activation
                                // begins with a fresh download.
                                certificadoComunidad.Thumbprint = "";
                                this.Update(certificadoComunidad);
                                bResultado = true;
                            }
                            else
                            {
                                // bResultado holds the outcome of the last community that had a
                                // thumbprint. For example, if removing A succeeds and removing B
                                // fails, the result is false.
                                bResultado = false;
                            }
                            sMensaje += removeResult.Item2;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                OnMensajeEnviado("Ha ocurrido una excepción: " + ex.Message + Helpers.DOUBLE_CR);
                sMensaje += "Ha ocurrido una excepción: " + ex.Message + Helpers.DOUBLE_CR;
            }
            return (bResultado, sMensaje);
        }

        /// <summary>
        /// Removes a certificate from the Windows certificate store based on its thumbprint.
        /// </summary>
        /// <param name="thumbprint">The thumbprint of the certificate to remove.</param>
        /// <returns>Returns a tuple containing a boolean indicating success and a status message.</returns>
        public (bool, string) RemoveCertificate(string thumbprint)
        {
            var bResultado = false;
            var sMensaje = string.Empty;
            try
            {
                // Opens the current user's personal store for read and write. Thumbprints are
                // compared case-insensitively, so a lowercase stored value still matches the
                // store's uppercase one.
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    var cert = store.Certificates
                                   .FirstOrDefault(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));

                    // Only the first match is removed. With no match, the result is false with an
                    // explanatory line and no exception.
                    if (cert != null)
                    {
                        store.Remove(cert);
                        bResultado = true;
                        sMensaje = "- El certificado con huella digital " + thumbprint + " se ha desactivado satisfactoriamente";
                    }
                    else
                    {
                        sMensaje = "- El certificado con huella digital " + thumbprint + " no ha podido desactivarse";
                    }
                    store.Close();
                    // Every message ends with a newline so callers can join messages for several
                    // certificates.
                    sMensaje += Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                // Manejo de excepciones
                sMensaje = sMensaje + "El certificado con huella digital " + thumbprint + " no se ha podido desactivar de forma automática. Error: " + Helpers.DOUBLE_CR + ex.Message;
            }
            return (bResultado, sMensaje);
        }

        /// <summary>
        /// Imports a certificate into the Windows certificate store.
        /// </summary>
        /// <param name="path">The file path or Base64 path depending on the fromDatabase flag.</param>
        /// <param name="password">The password for the certificate.</param>
        /// <param name="fromDatabase">Flag indicating if the certificate is to be imported from a database.</param>
        /// <returns>Returns a tuple containing a boolean indicating success and a status message.</returns>
        public (bool, string) ImportCertificate(string path, string password, bool fromDatabase = false, string nombreDescriptivo = null)
        {
            try
            {
                // Filled only when importing from a file. The model built below is passed to
                // Create only on that same path.
                string CertB64 = string.Empty;
                CertificadoModel certificado = new CertificadoModel();
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    X509Certificate2 x509Certificate;
                    // With fromDatabase, path is the encrypted Base64 text saved in Cert, so it is
                    // decrypted and then decoded. Otherwise path is a file, and its bytes are also
                    // kept as Base64 for storing.
                    if (fromDatabase)
                    {
                        // PersistKeySet keeps the private key stored after this object is
                        // released, so the certificate added to the store stays usable with its
                        // key.
                        x509Certificate = new X509Certificate2(Convert.FromBase64String(Security.Decrypt(path)), password, X509KeyStorageFlags.PersistKeySet);
                    }
                    else
                    {
                        CertB64 = Convert.ToBase64String(File.ReadAllBytes(path));
                        x509Certificate = new X509Certificate2(path, password, X509KeyStorageFlags.PersistKeySet);
                    }

                    store.Open(OpenFlags.MaxAllowed);
                    store.Add(x509Certificate);
                    store.Close();

                    certificado.Subject = x509Certificate.Subject;
                    certificado.Thumbprint = x509Certificate.Thumbprint;
                    certificado.Issuer = x509Certificate.Issuer;
                    // The password and data are stored encrypted through Security, matching the
                    // Decrypt calls in ChangeStatus and in the fromDatabase branch.
                    certificado.Password = Security.Encrypt(password);
                    certificado.NotAfter = x509Certificate.NotAfter.ToString();
                    certificado.NotBefore = x509Certificate.NotBefore.ToString();
                    certificado.SerialNumber = x509Certificate.SerialNumber;
                    // A caller-supplied descriptive name wins; otherwise the certificate's own
                    // friendly name is used. The choice is set only on the model, not on the
                    // certificate added to the store.
                    if (String.IsNullOrEmpty(nombreDescriptivo))
                    {
                        certificado.FriendlyName = x509Certificate.FriendlyName;
                    }
                    else
                    {
                        certificado.FriendlyName = nombreDescriptivo;
                    }
                    certificado.Cert = Security.Encrypt(CertB64);
                    certificado.Activado = true;

                    // Only file imports reach Create; reimports from stored data do not.
                    if(!fromDatabase)
                        App.CertificadoService.Create(certificado);
                }
                return (true, "Certificado importado con éxito.");
            }
            catch (Exception ex)
            {
                // Manejo de excepciones
                return (false, "Error al importar el certificado: " + Helpers.DOUBLE_CR + ex.Message);
            }
        }

        /// <summary>
        /// Imports a certificate into the Windows certificate store from Base64 strings with a descriptive name.
        /// </summary>
        /// <param name="certificateBase64">The Base64 string of the certificate.</param>
        /// <param name="passwordBase64">The Base64 string of the certificate's password.</param>
        /// <param name="nombreComunidad">The descriptive name of the community to be set as FriendlyName.</param>
        /// <returns>Returns a tuple containing a boolean indicating success and the thumbprint or an error message.</returns>
        public (bool, string) ImportCertificateFromString(string certificateBase64, string passwordBase64, string nombreComunidad)
        {
            try
            {
                // Decodificar Base64 a bytes
                byte[] certBytes = Convert.FromBase64String(certificateBase64);
                // Both values arrive Base64-encoded. The password bytes are read as UTF-8 text;
                // for example, a password of 123 arrives as "MTIz".
                byte[] passwordBytes = Convert.FromBase64String(passwordBase64);

                // Convertir passwordBytes a string
                string passwordDecoded = Encoding.UTF8.GetString(passwordBytes);

                // Cargar certificado desde los bytes
                var x509Certificate = X509CertificateLoader.LoadPkcs12(certBytes, passwordDecoded, X509KeyStorageFlags.PersistKeySet);

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.MaxAllowed);
                    // The friendly name is set before Add, so the store entry carries the
                    // community name.
                    x509Certificate.FriendlyName = nombreComunidad;
                    store.Add(x509Certificate);
                    store.Close();
                }

                // On success, Item2 is the thumbprint, and ChangeStatus saves it on the community.
                return (true, x509Certificate.Thumbprint);
            }
            catch (Exception ex)
            {
                // Failures are reported through the event as well as returned, because
                // ChangeStatus does not pass this message on to its own result.
                OnMensajeEnviado("Error al importar el certificado: " + ex.Message);
                return (false, "Error al importar el certificado: " + Helpers.DOUBLE_CR + ex.Message);
            }
        }

        /// <summary>
        /// The fourth item separates an exception (true) from an ordinary negative answer (false).
        /// ChangeStatus aborts the whole batch only in the first case.
        /// </summary>
        private (bool bCertDownloadResult, string message, CertificadoAzure? CertificadoAzure, bool bConnectionFailed) DescargarCertificadoFromAzure(int comunidadId)
        {
            try
            {
                // Both identifiers are sent as Base64 of their UTF-8 text; for example, community
                // 42 is sent as "NDI=".
                var comunidadIdB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(comunidadId.ToString()));
                var administradorIdB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(UserSettings.GetValue("Id")));

                var objEnvio = new
                {
                    idcomunidad = comunidadIdB64,
                    idadministrador = administradorIdB64
                };

                
                ApiResponse apiResponse = apiTalmevik.Post(Routes.CertificadosComunidades, objEnvio, true);
                // A missing data payload counts as a plain failure and is checked before the
                // status code. A 200 without a certificate means the community has none to
                // download.
                if (apiResponse.data == null)
                {
                    OnMensajeEnviado("Error al descargar el certificado" );
                    return (false, "Error al descargar los certificados", null, false);
                }
                else if (apiResponse.status.code.Equals(200))
                {
                    if(apiResponse.data.Certificado != null)
                    {
                        OnMensajeEnviado("Certificado descargado correctamente" );
                        return (true, "Certificados descargados correctamente", apiResponse.data.Certificado, false);

                    }
                    return (false, "No se han encontrado certificados para la comunidad seleccionada", null, false);
                }
                else
                {
                    OnMensajeEnviado("Error al descargar los certificados" );
                    return (false, "Error al descargar los certificados", null, false);

                }

            }
            catch (Exception ex)
            {
                OnMensajeEnviado("Error al descargar los certificados: " + ex.Message );
                // Only this branch sets the fourth item to true, so any exception during the
                // request or the encoding counts as a connection failure.
                return (false, "Error al descargar los certificados: " + ex.Message, null, true);
            }
        }

        /// <summary>
        /// Subscribers are invoked synchronously on the calling thread, so each progress message
        /// reaches them before the next step runs.
        /// </summary>
        protected virtual void OnMensajeEnviado(string mensaje)
        {
            MensajeEnviado?.Invoke(this, new MensajeEventArgs(mensaje));
        }
    }
    /// <summary>
    /// Carries a single message text, which the constructor sets once and which cannot change
    /// afterwards.
    /// </summary>
    public class MensajeEventArgs : EventArgs
    {
        public string Mensaje { get; }

        public MensajeEventArgs(string mensaje)
        {
            Mensaje = mensaje;
        }
    }
}
