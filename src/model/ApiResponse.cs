namespace CertiControl.model
{
    /// <summary>
    /// Respuesta del servicio web de Talmevik; una respuesta vacía deja status y data a null.
    /// </summary>
    public class ApiResponse
    {
        public ApiStatus? status { get; set; }
        public ApiData? data { get; set; }
    }

    public class ApiStatus
    {
        public string response { get; set; } = string.Empty;
        public int code { get; set; }
    }

    public class ApiData
    {
        public bool check { get; set; }
        public string token { get; set; } = string.Empty;
        public List<ComunidadesModel>? Comunidad { get; set; }
        public CertificadoAzure? Certificado { get; set; }
    }

    public class Login
    {
        public string email { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;
        public int recordar { get; set; }
    }

    /// <summary>
    /// Contenido del claim userData del token de acceso.
    /// </summary>
    public class UserData
    {
        public string role { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
        public string nombre { get; set; } = string.Empty;
        public string email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Certificado de una comunidad: el fichero PKCS#12 y su contraseña, ambos en Base64.
    /// </summary>
    public class CertificadoAzure
    {
        public string Certificado { get; set; } = string.Empty;
        public string CertificadoPWD { get; set; } = string.Empty;
    }
}
