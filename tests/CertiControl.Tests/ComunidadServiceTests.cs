/*
 * Tests run ComunidadService and ComunidadController against stored data; each test opens its own
 * connection and reads results back through a second context on it, so assertions see saved rows
 * rather than tracked objects.
 */
using CertiControl.controller;
using CertiControl.model;
using CertiControl.services;

namespace CertiControl.Tests
{
    public class ComunidadServiceTests
    {
        [Fact]
        public async Task CrearUnIdYaGuardadoConservaLaFilaGuardada()
        {
            using var conexion = Apoyo.Conexion();
            var servicio = new ComunidadService(Apoyo.Contexto(conexion));

            // The second call reuses Id 101 and leaves Activado and Thumbprint at their defaults,
            // so matching all three saved values shows it overwrote nothing.
            servicio.Create(new ComunidadesModel { Id = 101, Nombre = "Calle Mayor", Activado = true, Thumbprint = "AB12" });
            await servicio.CreateAsync(new ComunidadesModel { Id = 101, Nombre = "Otro nombre" });

            // Assert.Single also shows the repeated Id added no second row.
            var guardada = Assert.Single(Apoyo.Contexto(conexion).Comunidades.ToList());
            Assert.Equal("Calle Mayor", guardada.Nombre);
            Assert.True(guardada.Activado);
            Assert.Equal("AB12", guardada.Thumbprint);
        }

        [Fact]
        public async Task ActualizaYBorraPorLista()
        {
            using var conexion = Apoyo.Conexion();
            var servicio = new ComunidadService(Apoyo.Contexto(conexion));
            await servicio.CreateAsync(new ComunidadesModel { Id = 1, Nombre = "Uno" });
            await servicio.CreateAsync(new ComunidadesModel { Id = 2, Nombre = "Dos" });

            // Indexing assumes GetAllAsync returns Id 1 before Id 2.
            var comunidades = await servicio.GetAllAsync();
            comunidades[0].Nombre = "Uno nuevo";
            await servicio.UpdateAsync(comunidades[0]);
            // Only Id 2 is listed, so Id 1 must survive with its new name.
            await servicio.DeleteByList(new List<ComunidadesModel> { comunidades[1] });

            var guardada = Assert.Single(Apoyo.Contexto(conexion).Comunidades.ToList());
            Assert.Equal(1, guardada.Id);
            Assert.Equal("Uno nuevo", guardada.Nombre);
        }

        [Fact]
        public async Task UnaRespuestaSinEstadoOkNoSeTomaPorUnaListaVacia()
        {
            // Sin token guardado la respuesta llega vacía; la sincronización no debe borrar con ella.
            UserSettings.SaveValue("Id", "42");
            try
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => new ComunidadController().LoadFromTalmevikAsync());
            }
            finally
            {
                // Runs even when the assertion fails, so later tests don't see Id 42.
                UserSettings.SaveValue("Id", "");
            }
        }
    }
}
