/*
 * A certificate record for the certificados table, plus three values that are not stored. CN and
 * SN are read from the Subject text each time they are asked for. IsSelected is the tick state in
 * list views. Only IsSelected raises PropertyChanged, so a view bound to the other properties does
 * not see later changes.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace CertiControl.model
{
    /// <summary>
    /// Certificado importado desde un fichero .pfx/.p12. Password y Cert se guardan cifrados.
    /// </summary>
    public class CertificadoModel : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Subject { get; set; } = "";
        public string Issuer { get; set; } = "";
        public string Thumbprint { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string NotBefore { get; set; } = "";
        public string NotAfter { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string Password { get; set; } = "";
        public string Cert { get; set; } = "";
        public bool Activado { get; set; }

        private bool _isSelected;
        /// <summary>
        /// NotMapped keeps IsSelected, CN and SN out of the table, so they are never saved.
        /// </summary>
        [NotMapped]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        [NotMapped]
        public string CN => SubjectPart("CN");
        [NotMapped]
        public string SN => SubjectPart("SN");

        public event PropertyChangedEventHandler? PropertyChanged;

        // Valor de la parte "clave=" del Subject, o "" si no está.
        private string SubjectPart(string clave)
        {
            // The Subject is split at every comma, and each part is trimmed and matched on the key
            // plus "=" without regard to case. Because the match is by key, the order of the parts
            // does not matter. A value that itself contains a comma is cut at that comma.
            var parte = Subject.Split(',').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith(clave + "=", StringComparison.OrdinalIgnoreCase));
            // Only the first matching part is used, and no match gives "". Example: for key "CN"
            // and part "CN=Plaza 3", Substring(3) gives "Plaza 3".
            return parte?.Substring(clave.Length + 1) ?? "";
        }
    }
}
