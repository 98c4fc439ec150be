/*
 * Shared test helpers. A module initializer moves the configuration folder, one helper opens
 * in-memory SQLite contexts, and others add, find and remove self-signed certificates in the
 * current user's personal store. The assembly attribute runs all tests one after another, because
 * they share the settings file, the certificate store and process-wide environment variables.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertiControl.repositorio;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CertiControl.Tests
{
    internal static class Apoyo
    {
        // Carpeta de datos de aplicación temporal, antes de que nada lea Constantes.APP_DATAPATH.
        [ModuleInitializer]
        internal static void CarpetaTemporal()
        {
            // Each test run gets a new, uniquely named folder.
            var carpeta = Directory.CreateTempSubdirectory("certicontrol-tests").FullName;
            // On Linux, .NET resolves SpecialFolder.ApplicationData from XDG_CONFIG_HOME. Setting
            // it before anything reads Constantes makes APP_DATAPATH fall inside this folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", carpeta);
            // The folder is deleted with all its contents, including settings and database files,
            // when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(carpeta, true);
        }

        /// <summary>
        /// Un contexto sobre una base de datos SQLite en memoria que vive mientras la conexión esté abierta.
        /// </summary>
        internal static FincaDataContext Contexto(SqliteConnection conexion)
        {
            // The context uses the caller's open connection. A :memory: database lives only while
            // that connection is open, so several contexts on one connection share the same data.
            // The tests rely on this to read back what a service saved.
            var contexto = new FincaDataContext(new DbContextOptionsBuilder<FincaDataContext>().UseSqlite(conexion).Options);
            contexto.Database.EnsureCreated();
            return contexto;
        }

        internal static SqliteConnection Conexion()
        {
            var conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// Añade al almacén CurrentUser\My un certificado autofirmado nuevo; Quitar lo retira.
        /// </summary>
        internal static X509Certificate2 Instalar(string subject)
        {
            using var rsa = RSA.Create(2048);
            // The certificate is valid from one day before now to one day after, so it is current
            // while the test runs.
            var certificado = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The returned certificate carries the thumbprint that the tests look up and later
            // hand to Quitar.
            store.Add(certificado);
            return certificado;
        }

        internal static bool EnAlmacen(string thumbprint)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so self-signed certificates that would fail chain validation are
            // still found.
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
        }

        internal static void Quitar(X509Certificate2 certificado)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Called from the tests' finally blocks, often after the service has already taken the
            // certificate out.
            store.Remove(certificado);
        }
    }
}
