/*
 * Operations on certificates that reach both the local records and the Windows certificate store.
 * Each (bool, string) result pairs a success flag with a message for the user, which the community
 * list shows as an information or warning box. There are two overloads of Update and of
 * ChangeStatus: one works on certificate records and the other on communities.
 */
using CertiControl.model;

namespace CertiControl.interfaces
{
    /// <summary>
    /// Operaciones sobre los certificados: registro en la base de datos y almacén de Windows.
    /// </summary>
    public interface ICertificadoService
    {
        void Create(CertificadoModel certificado);
        void Delete(int Id);
        void Update(CertificadoModel certificado);
        void Update(ComunidadesModel comunidadCertificado);
        CertificadoModel Get(int Id);
        List<CertificadoModel> GetAll();
        (bool, string) ChangeStatus(List<CertificadoModel> certificados, bool newStatus);
        (bool, string) ChangeStatus(List<ComunidadesModel> comunidadesCertificado, bool newStatus);
        (bool, string) RemoveCertificate(string thumbprint);
        (bool, string) ImportCertificate(string path, string password, bool fromDatabase = false, string nombreDescriptivo = null);
        (bool, string) ImportCertificateFromString(string certificateBase64, string passwordBase64, string nombreComunidad);
    }
}
