/*
 * Stand-in for the Talmevik web service (stub): it is not the real service. It answers the three
 * calls that CertiControl makes, from the users and communities in datos.json, and listens only
 * where --urls says (127.0.0.1). Start it with
 *   dotnet run --project stubs/TalmevikApi --urls http://127.0.0.1:5080
 * and point the program at it with TALMEVIK_API_URL=http://127.0.0.1:5080/api/v1/public/.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")), web)!;

// Clave de firma de los tokens de esta sustitución local; fija, para que un token siga valiendo
// tras reiniciarla.
var clave = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("sustitucion-local-de-talmevik-para-pruebas"));
var tokens = new JwtSecurityTokenHandler { MapInboundClaims = false };

IResult Respuesta(object data, string response = "ok", int code = 200) =>
    Results.Json(new { status = new { response, code }, data });

// Id del administrador de un token emitido aquí, o null si el token no es válido.
string? Administrador(HttpRequest request)
{
    try
    {
        tokens.ValidateToken(request.Cookies["TALMEVIKTOKEN"], new TokenValidationParameters
        {
            IssuerSigningKey = clave,
            ValidateIssuer = false,
            ValidateAudience = false
        }, out var token);
        var userData = ((JwtSecurityToken)token).Claims.First(c => c.Type == "userData").Value;
        return JsonSerializer.Deserialize<UserData>(userData, web)!.Id;
    }
    catch (Exception)
    {
        return null;
    }
}

string Desde64(string texto) => Encoding.UTF8.GetString(Convert.FromBase64String(texto));

app.MapPost("/api/v1/public/login", (Peticion peticion) =>
{
    var usuario = datos.Usuarios.FirstOrDefault(u => u.Email == peticion.Email && u.Password == peticion.Password);
    if (usuario == null)
    {
        return Respuesta(new { check = false }, "ko", 401);
    }
    var userData = JsonSerializer.Serialize(new UserData(usuario.Role, usuario.Id, usuario.Nombre, usuario.Email), web);
    var token = tokens.WriteToken(new JwtSecurityToken(
        claims: [new Claim("userData", userData)],
        expires: DateTime.UtcNow.AddDays(30),
        signingCredentials: new SigningCredentials(clave, SecurityAlgorithms.HmacSha256)));
    return Respuesta(new { check = true, token });
});

app.MapGet("/api/v1/public/administradores/{id}/comunidades", (string id, HttpRequest request) =>
{
    if (Administrador(request) != id)
    {
        return Results.Unauthorized();
    }
    return Respuesta(new { Comunidad = datos.Comunidades.Where(c => c.IdAdministrador == id) });
});

app.MapPost("/api/v1/public/comunidades/certificado", (PeticionCertificado peticion, HttpRequest request) =>
{
    var administrador = Administrador(request);
    if (administrador == null || administrador != Desde64(peticion.IdAdministrador))
    {
        return Results.Unauthorized();
    }
    var comunidad = datos.Comunidades.FirstOrDefault(c => c.IdAdministrador == administrador && c.Id.ToString() == Desde64(peticion.IdComunidad));
    if (comunidad == null)
    {
        return Results.NotFound();
    }
    if (!comunidad.Certificado)
    {
        return Respuesta(new { Certificado = (object?)null });
    }

    // Un certificado autofirmado nuevo para la comunidad, en un PKCS#12 con su contraseña.
    using var rsa = RSA.Create(2048);
    var solicitud = new CertificateRequest($"CN={comunidad.Nombre}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var certificado = solicitud.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    return Respuesta(new
    {
        Certificado = new
        {
            Certificado = Convert.ToBase64String(certificado.Export(X509ContentType.Pfx, password)),
            CertificadoPWD = Convert.ToBase64String(Encoding.UTF8.GetBytes(password))
        }
    });
});

app.Run();

record Usuario(string Email, string Password, string Id, string Nombre, string Role);
record Comunidad(string IdAdministrador, int Id, string Codigo, string Nombre, string Cif, string Localidad, string Provincia, bool Certificado);
record Datos(List<Usuario> Usuarios, List<Comunidad> Comunidades);
record UserData(string Role, string Id, string Nombre, string Email);
record Peticion(string Email, string Password, int Recordar);
record PeticionCertificado(string IdComunidad, string IdAdministrador);
