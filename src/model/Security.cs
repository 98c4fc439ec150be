using System.Security.Cryptography;
using System.Text;

namespace CertiControl.model
{
    /// <summary>
    /// Cifrado reversible (AES) de los datos sensibles guardados en la base de datos. La clave se
    /// deriva del usuario y del equipo; el vector de inicio va delante del texto cifrado.
    /// </summary>
    public static class Security
    {
        private static readonly byte[] clave = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));

        public static string Encrypt(string texto)
        {
            using var aes = Aes.Create();
            aes.Key = clave;
            byte[] cifrado = aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cifrado).ToArray());
        }

        public static string Decrypt(string texto)
        {
            byte[] datos = Convert.FromBase64String(texto);
            using var aes = Aes.Create();
            aes.Key = clave;
            return Encoding.UTF8.GetString(aes.DecryptCbc(datos.AsSpan(16), datos.AsSpan(0, 16)));
        }
    }
}
