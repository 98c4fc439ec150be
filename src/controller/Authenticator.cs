/*
 * Signs a user in against the web service and decides whether the session may continue. Login
 * posts the credentials and reads the claims of the returned JWT. Only for the ROLE_ADMINFINCAS
 * role does it store the token and the user's id, name and email in UserSettings.
 * Authenticated then treats any stored token as a live session. Other controllers read these
 * stored values, such as the Id used to build community routes.
 */
using CertiControl.model;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Text.Json;
using System.Windows;
using static CertiControl.model.Constantes;
using System.IdentityModel.Tokens.Jwt;
using System;
using System.Net.Mail;


namespace CertiControl.controller
{
    internal class Authenticator
    {
        private ApiTalmevik apiTalmevik;
        public bool ConexionInternet { get; set; }

        public Authenticator()
        {
            apiTalmevik = new ApiTalmevik();
            ConexionInternet = apiTalmevik.HasInternetConnection;
        }
        /// <summary>
        /// Checks only that some token string is stored; its expiry and contents are not examined.
        /// </summary>
        public bool Authenticated()
        {
            string token = UserSettings.GetValue("Fincatoken");
            bool authenticated = false;
            if (!string.IsNullOrEmpty(token))
            {
                authenticated = true;
            }

            return authenticated;

        }

        public bool Login(string username, string password)
        {
            bool success = false;
            // roles permitidos
            string[] allowedRoles = new string[] { "ROLE_ADMINFINCAS" };
            string? data = null;
            try
            {                
                if (!apiTalmevik.HasInternetConnection)
                {                    
                    MessageBox.Show("Necesita estar conectado a Internet para poder continuar", Modales.TITLE_COMMON, MessageBoxButton.OK, MessageBoxImage.Information);
                    ConexionInternet = false;
                    return false;
                }

                var loginRequest = new model.Login
                {
                    email = username,
                    password = password,
                    recordar = 1
                };
                // Sent without the cookie, since no token is used for this request; on failure
                // Post returns an empty ApiResponse.
                var response = apiTalmevik.Post<model.Login>(Routes.Login, loginRequest);

                if (response.data.check)
                {
                    // ReadJwtToken parses the token to expose its payload claims; a malformed
                    // string throws and ends in the catch below.
                    var jwtToken = ConvertJwtStringToJwtSecurityToken(response.data.token);
                    // ToDictionary throws if two claims share the same type, which also lands in
                    // the catch and returns false.
                    var claimsDictionary = jwtToken.Payload.Claims.ToDictionary(claim => claim.Type, claim => claim.Value);

                    if (claimsDictionary != null && claimsDictionary.ContainsKey("userData"))
                    {
                        data = claimsDictionary["userData"];
                    }
                    if (!string.IsNullOrEmpty(data))
                    {
                        // The userData claim holds a JSON object whose role, id, nombre and email
                        // fields are read into UserData.
                        var user = JsonSerializer.Deserialize<UserData>(data, Configuration.serializeOptions);

                        // Accepts the user only when role exactly equals an entry of
                        // allowedRoles; string equality here is ordinal, so a difference in
                        // letter case is rejected.
                        if (Array.IndexOf(allowedRoles, user.role) >= 0)
                        {
                            UserSettings.SaveValue("Fincatoken", response.data.token);
                            UserSettings.SaveValue("Id", user.id);
                            UserSettings.SaveValue("Name", user.nombre);
                            UserSettings.SaveValue("Email", user.email);
                            success = true;

                        }


                    }
                }
                return success;

            } 
            catch (Exception ex)
            {
                // Any failure, including network, token or JSON errors, is shown to the user and
                // reported as an unsuccessful login.
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        public JwtSecurityToken ConvertJwtStringToJwtSecurityToken(string jwt)
        {
            var handler = new JwtSecurityTokenHandler();
            return handler.ReadJwtToken(jwt);            
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

    }

    
}
