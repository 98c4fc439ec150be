/*
 * Lists, installs and removes certificates for the signed-in Windows user. Reading and removing
 * work directly on the CurrentUser personal (My) store and match entries by thumbprint. The
 * application's own certificate list and installation go through App.CertificadoService.
 */
using CertiControl.model;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using static CertiControl.model.Constantes;

namespace CertiControl.controller
{
    public class Certificado
    {

        public Certificado() { }

        /// <summary>
        /// Opens the store read-only and copies each certificate into a CertificadoModel. Dates are
        /// turned into strings with ToString in the current culture, so the list stays usable after
        /// the store is closed.
        /// </summary>
        public static List<CertificadoModel> LoadCertificadosWindows()
        {
            List<CertificadoModel> certificados = new List<CertificadoModel>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                certificados.Add(new CertificadoModel()
                {
                    Subject = cert.Subject,
                    Issuer = cert.Issuer,
                    Thumbprint = cert.Thumbprint,
                    NotBefore = cert.NotBefore.ToString(),
                    NotAfter = cert.NotAfter.ToString(),
                    FriendlyName = cert.FriendlyName
                });
            }
            store.Close();

            return certificados;
        }

        public static List<CertificadoModel> LoadCertificadosTalmevik()
        {
            // A null from the service becomes an empty list, so callers can bind to or iterate the
            // result without a null check.
            return App.CertificadoService.GetAll()?? new List<CertificadoModel>();
        }

        public (bool, string) InstalarCertificado(string ruta, string password, string nombreDescriptivo)
        {
            // The service's (success, errorMessage) pair is passed back unchanged.
            return App.CertificadoService.ImportCertificate(ruta, password, false, nombreDescriptivo);

        }

        public bool  DesactivarCertificado(int idCertificado, string thumbprint)
        {
            bool eliminado = false;

            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite); // Necesario para modificar el almacén de certificados

                    // Buscar el certificado por su Thumbprint
                    X509Certificate2? certToDelete = store.Certificates
                        .FirstOrDefault(cert => cert.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));

                    // Thumbprints are compared ignoring case, so an uppercase or lowercase hex
                    // value finds the same certificate. With no match nothing is removed and the
                    // method returns false.
                    if (certToDelete != null)
                    {
                        store.Remove(certToDelete); // Eliminar el certificado
                        eliminado = true;
                    }

                    store.Close();
                    
                }
            }
            catch (Exception ex)
            {
                // Errors opening or changing the store are shown to the user instead of thrown;
                // the returned flag still tells whether Remove had already succeeded.
                MessageBox.Show("Error al eliminar el certificado: " + Helpers.DOUBLE_CR + ex.Message, CertiControl.model.Constantes.Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Error);
                return eliminado;
            }
            return eliminado;
        }
    }
}
