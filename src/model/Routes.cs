namespace CertiControl.model
{
    /// <summary>
    /// Rutas del servicio web de Talmevik, relativas a la URL base de ApiTalmevik (sin barra inicial).
    /// </summary>
    public static class Routes
    {
        public const string Login = "login";
        public const string ListadoComunidades = "administradores/[idadministrador]/comunidades";
        public const string CertificadosComunidades = "comunidades/certificado";
    }
}
