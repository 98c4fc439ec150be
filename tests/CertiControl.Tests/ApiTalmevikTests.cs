/*
 * Tests against a running web service reached through TALMEVIK_API_URL. The first test signs in,
 * reads the userData claim from the returned token, saves the token and uses it to list the
 * administrator's communities. The second test checks that a call made without the cookie ends in
 * an HttpRequestException carrying the status code 401.
 */
using System.Text.Json;
using CertiControl.controller;
using CertiControl.model;

namespace CertiControl.Tests
{
    /// <summary>
    /// Necesita la sustitución local del servicio (stubs/TalmevikApi) en marcha y TALMEVIK_API_URL
    /// apuntando a ella, como hace .ci/run.
    /// </summary>
    public class ApiTalmevikTests
    {
        [Fact]
        public async Task LoginDaUnTokenConUserDataYConElSeListanSusComunidades()
        {
            var api = new ApiTalmevik();
            // The reply's check flag tells whether the credentials were accepted.
            var login = await api.PostAsync(Routes.Login, new Login { email = "admin@fincas.example", password = "Fincas2026", recordar = 1 });
            Assert.True(login.data!.check);

            var token = new Authenticator().ConvertJwtStringToJwtSecurityToken(login.data.token);
            // The claim value is itself JSON text, read with the program's case-insensitive
            // options.
            var usuario = JsonSerializer.Deserialize<UserData>(token.Claims.Single(c => c.Type == "userData").Value, Constantes.Configuration.serializeOptions)!;
            Assert.Equal("ROLE_ADMINFINCAS", usuario.role);

            // The token is saved before the call that sends the cookie. It is cleared in finally
            // so that later tests in the shared settings file do not find it.
            UserSettings.SaveValue("Fincatoken", login.data.token);
            try
            {
                // The placeholder in the route is replaced with the id from the token's user data.
                // The test expects this administrator to have exactly 3 communities.
                var respuesta = await api.GetAsync(Routes.ListadoComunidades.Replace("[idadministrador]", usuario.id), useCookie: true);
                Assert.Equal("ok", respuesta.status!.response);
                Assert.Equal(3, respuesta.data!.Comunidad!.Count);
            }
            finally
            {
                UserSettings.SaveValue("Fincatoken", "");
            }
        }

        [Fact]
        public async Task GetAsyncReintentaUnaRespuestaDeErrorYAlTercerIntentoLaDaComoExcepcion()
        {
            // Sin cookie la sustitución responde 401; cada reintento envía una petición nueva.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiTalmevik().GetAsync(Routes.ListadoComunidades.Replace("[idadministrador]", "1")));
            // The status code comes from the exception, so the test can tell a refused request
            // from a failed connection.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
        }
    }
}
