/*
 * Tests of CertificadoService against an in-memory database and the real current-user certificate
 * store. Deactivating a community must remove its certificate and clear the stored thumbprint. A
 * thumbprint missing from the store must make deactivation fail and leave the record active.
 * Certificate records must list, deactivate and delete. Certificado.LoadCertificadosWindows must
 * list what the store holds. Every certificate a test installs is removed again in finally.
 */
using CertiControl.controller;
using CertiControl.model;
using CertiControl.services;

namespace CertiControl.Tests
{
    public class CertificadoServiceTests
    {
        [Fact]
        public void DesactivarComunidadQuitaSuCertificadoYLimpiaLaHuella()
        {
            var certificado = Apoyo.Instalar("CN=Comunidad Calle Mayor 1");
            try
            {
                using var conexion = Apoyo.Conexion();
                var contexto = Apoyo.Contexto(conexion);
                // The Id is set by hand because the database does not generate keys for
                // ComunidadesModel.
                contexto.Comunidades.Add(new ComunidadesModel { Id = 101, Nombre = "Calle Mayor", Activado = true, Thumbprint = certificado.Thumbprint });
                contexto.SaveChanges();

                var resultado = new CertificadoService(contexto).ChangeStatus(contexto.Comunidades.ToList(), false);

                Assert.True(resultado.Item1);
                Assert.False(Apoyo.EnAlmacen(certificado.Thumbprint));
                // A new context on the same connection reads from the database, not from the first
                // context's tracked entities, so the assertions see what was actually saved.
                var guardada = Apoyo.Contexto(conexion).Comunidades.Single();
                Assert.False(guardada.Activado);
                Assert.Equal("", guardada.Thumbprint);
            }
            finally
            {
                Apoyo.Quitar(certificado);
            }
        }

        [Fact]
        public void DesactivarUnaHuellaQueNoEstaEnElAlmacenDaFalse()
        {
            using var conexion = Apoyo.Conexion();
            var contexto = Apoyo.Contexto(conexion);
            // This thumbprint matches no certificate in the store.
            contexto.Comunidades.Add(new ComunidadesModel { Id = 102, Activado = true, Thumbprint = "00112233445566778899AABBCCDDEEFF00112233" });
            contexto.SaveChanges();

            var resultado = new CertificadoService(contexto).ChangeStatus(contexto.Comunidades.ToList(), false);

            Assert.False(resultado.Item1);
            // The failed deactivation must leave the stored record active.
            Assert.True(Apoyo.Contexto(conexion).Comunidades.Single().Activado);
        }

        [Fact]
        public void RegistrosDeCertificados_SeListanDesinstalanYBorran()
        {
            // The subject has both a CN and an SN part, so both computed properties can be
            // checked.
            var certificado = Apoyo.Instalar("CN=Garcia Lopez, SN=Garcia");
            try
            {
                using var conexion = Apoyo.Conexion();
                var servicio = new CertificadoService(Apoyo.Contexto(conexion));
                // Only Subject, Thumbprint and Activado are set. Get and Delete later use the Id
                // the database gives the record.
                servicio.Create(new CertificadoModel { Subject = certificado.Subject, Thumbprint = certificado.Thumbprint, Activado = true });

                var registro = Assert.Single(servicio.GetAll());
                // SubjectPart matches by key, so the order in which .NET writes the parts of
                // certificado.Subject does not affect CN or SN.
                Assert.Equal("Garcia Lopez", registro.CN);
                Assert.Equal("Garcia", registro.SN);

                // Deactivating a record must take the certificate out of the store and save
                // Activado as false. The saved value is read back through a fresh context.
                Assert.True(servicio.ChangeStatus(new List<CertificadoModel> { registro }, false).Item1);
                Assert.False(Apoyo.EnAlmacen(certificado.Thumbprint));
                Assert.False(new CertificadoService(Apoyo.Contexto(conexion)).Get(registro.Id).Activado);

                // Delete runs through the first service's context, and the empty table is checked
                // through a new context.
                servicio.Delete(registro.Id);
                Assert.Empty(new CertificadoService(Apoyo.Contexto(conexion)).GetAll());
            }
            finally
            {
                Apoyo.Quitar(certificado);
            }
        }

        [Fact]
        public void LoadCertificadosWindowsListaElAlmacenDelUsuario()
        {
            var certificado = Apoyo.Instalar("CN=Comunidad Plaza del Sol 3");
            try
            {
                // Contains needs only one matching entry, because the user's store can hold other
                // certificates too.
                Assert.Contains(Certificado.LoadCertificadosWindows(), c => c.Thumbprint == certificado.Thumbprint && c.Subject == certificado.Subject);
            }
            finally
            {
                Apoyo.Quitar(certificado);
            }
        }
    }
}
