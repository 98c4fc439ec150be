using System.ComponentModel.DataAnnotations.Schema;

namespace CertiControl.model
{
    /// <summary>
    /// Comunidad de propietarios tal como la da Talmevik; el Id es el del servicio web.
    /// </summary>
    public class ComunidadesModel
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string? Codigo { get; set; }
        public string? Nombre { get; set; }
        public string? Cif { get; set; }
        public string? Localidad { get; set; }
        public string? Provincia { get; set; }
        public bool Activado { get; set; }
        public string Thumbprint { get; set; } = "";
        public string FechaCaducidad { get; set; } = "";

        /// <summary>
        /// Marcada en el listado; no se guarda.
        /// </summary>
        [NotMapped]
        public bool IsSelected { get; set; }
    }
}
