/*
 * Sends JSON GET and POST requests to a fixed base URL through one shared HttpClient and turns
 * each reply body into an ApiResponse. When asked, it attaches the stored login token as the
 * TALMEVIKTOKEN cookie. Get and Post block the calling thread, while GetAsync and PostAsync retry
 * transport failures up to three times. Failed calls mostly return an empty ApiResponse and may
 * leave a message in ErrorCommunication. That message keeps the last text written and is not
 * cleared by a later success.
 */
using CertiControl.model;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows;
using static CertiControl.model.Constantes;

namespace CertiControl.controller
{
    internal class ApiTalmevik
    {
        /// <summary>
        /// Endpoints are appended to this prefix by plain concatenation, so the prefix keeps its
        /// trailing slash and an endpoint starting with a slash would produce a double slash in the
        /// URL. The environment variable TALMEVIK_API_URL, where set, takes the place of this address.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("TALMEVIK_API_URL") ?? "https://api.portal.example/api/v1/public/";
        /// <summary>
        /// Static, so every ApiTalmevik instance shares one client and its connection pool;
        /// per-call headers are therefore set on each HttpRequestMessage instead of on the client's
        /// default headers.
        /// </summary>
        private static readonly HttpClient _httpClient = new();
        private bool _hasInternetConnection;
        public bool HasInternetConnection => _hasInternetConnection;

        public string ErrorCommunication => errorCommunication;

        private string errorCommunication = string.Empty;
        public ApiTalmevik()
        {
            // Verificar la conectividad al instanciar la clase
            CheckInternetConnection();
        }

        private void CheckInternetConnection()
        {
            // The flag takes the program's own network check, read once when the instance is made.
            _hasInternetConnection = Main.IsInternetAvailable();
        }

        /// <summary>
        /// Returns the value Authenticator.Login saves under the Fincatoken key; an empty value is
        /// what Authenticator.Authenticated treats as not signed in.
        /// </summary>
        public string GetFincaToken()
        {
            return UserSettings.GetValue("Fincatoken");
        }

        public ApiResponse Get(string endpoint, bool useCookie = false)
        {            
            string url = $"{BaseUrl}{endpoint}";            
            string? token=null;
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (useCookie)
            {
                token = GetFincaToken();
            }
            
            UserSettings.LoadConfiguration();
            
            if (useCookie && !string.IsNullOrEmpty(token))
            {
                request.Headers.Add("Cookie", $"TALMEVIKTOKEN={token}");
            }

            // When a cookie is required but no token is stored, nothing is sent and an empty
            // ApiResponse is returned.
            if (useCookie && string.IsNullOrEmpty(token))
            {
                return new ApiResponse();
            }


            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Blocks the calling thread until the asynchronous send completes.
            var response = _httpClient.SendAsync(request).Result;
            // A non-success status throws HttpRequestException here, and Get has no catch, so the
            // caller receives it; Post instead turns the status into ErrorCommunication.
            response.EnsureSuccessStatusCode();

            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // An empty body yields a default ApiResponse instead of a deserialization error.
            if (string.IsNullOrEmpty(json))
            {
                return new ApiResponse();
            }
            return JsonSerializer.Deserialize<ApiResponse>(json, Configuration.serializeOptions);
        }

        public ApiResponse Post<T>(string endpoint, T data, bool useCookie = false)
        {
            string url = $"{BaseUrl}{endpoint}";
            var request = new HttpRequestMessage(HttpMethod.Post, url); 
            
            string? token=null;
            try
            {
                if (useCookie)
                {
                    token = GetFincaToken();
                }

                if (useCookie && !string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Cookie", $"TALMEVIKTOKEN={token}");
                }

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The payload is serialized with default serializer options, not the
                // Configuration.serializeOptions used to read replies.
                var json = System.Text.Json.JsonSerializer.Serialize(data);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // Uses the synchronous HttpClient.Send, so the caller waits for the whole
                // exchange.
                var response = _httpClient.Send(request);

                // The body is read before the status check so the server's error text can go into
                // the message below.
                var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    // Example: a 401 reply with body {"error":"x"} stores "Error en la petición:
                    // 401 - Unauthorized" followed by that body on a new line.
                    errorCommunication = $"Error en la petición: {(int)response.StatusCode} - {response.ReasonPhrase}\n{responseBody}";
                    return new ApiResponse();
                }

                if (string.IsNullOrEmpty(responseBody))
                {
                    return new ApiResponse();
                }
                return JsonSerializer.Deserialize<ApiResponse>(responseBody, Configuration.serializeOptions);
            }
            catch (Exception ex)
            {
                // Transport and parsing exceptions are shown in a message box and swallowed, so
                // callers of Post only ever see an empty ApiResponse on failure.
                System.Windows.MessageBox.Show(ex.Message);
                return new ApiResponse();
            }
        }

        /// <summary>
        /// A request message can be sent only once, so each attempt of GetAsync and PostAsync sends
        /// a new copy with the same headers and content.
        /// </summary>
        private static HttpRequestMessage Copia(HttpRequestMessage request)
        {
            var copia = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            foreach (var header in request.Headers)
            {
                copia.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return copia;
        }

        public async Task<ApiResponse> GetAsync(string endpoint, bool useCookie = false)
        {
            string url = $"{BaseUrl}{endpoint}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            // A missing token is checked before the request is sent, with the same outcome as in
            // Get: no request and an empty ApiResponse.
            if (useCookie)
            {
                string token = GetFincaToken();
                if (string.IsNullOrEmpty(token))
                {
                    return new ApiResponse();
                }
                request.Headers.Add("Cookie", $"TALMEVIKTOKEN={token}");
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Agrega un mecanismo de reintento para solicitudes que fallen
            int maxRetries = 3;
            int attempt = 1;
            // Only HttpRequestException is retried, including the one EnsureSuccessStatusCode
            // throws for an error status, and only while attempt is below maxRetries. On the third
            // attempt the filter no longer matches and the exception reaches the caller. Example:
            // two connection failures followed by a success return the parsed reply after two
            // one-second delays.
            while (attempt <= maxRetries)
            {
                try
                {
                    using var response = await _httpClient.SendAsync(Copia(request));

                    response.EnsureSuccessStatusCode();

                    var json = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(json))
                    {
                        return new ApiResponse();
                    }
                    return JsonSerializer.Deserialize<ApiResponse>(json, Configuration.serializeOptions);
                }
                catch (HttpRequestException) when (attempt < maxRetries)
                {
                    await Task.Delay(1000); // Espera 1 segundo antes de reintentar
                }
                attempt++;
            }
            errorCommunication = "Error al conectar con el servidor después de varios intentos";
            return new ApiResponse();
        }

        public async Task<ApiResponse> PostAsync<T>(string endpoint, T data, bool useCookie = false)
        {
            string url = $"{BaseUrl}{endpoint}";
            var request = new HttpRequestMessage(HttpMethod.Post, url);

            if (useCookie)
            {
                string token = GetFincaToken();
                if (string.IsNullOrEmpty(token))
                {
                    return new ApiResponse();
                }
                request.Headers.Add("Cookie", $"TALMEVIKTOKEN={token}");
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var json = JsonSerializer.Serialize(data);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            int maxRetries = 3;
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    using var response = await _httpClient.SendAsync(Copia(request));

                    var responseBody = await response.Content.ReadAsStringAsync();

                    // An error status returns at once without retrying, because this check does
                    // not throw; only HttpRequestException from the send or read reaches the retry
                    // filter below.
                    if (!response.IsSuccessStatusCode)
                    {
                        errorCommunication = $"Error en la petición: {(int)response.StatusCode} - {response.ReasonPhrase}\n{responseBody}";
                        return new ApiResponse();
                    }

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        return new ApiResponse();
                    }
                    return JsonSerializer.Deserialize<ApiResponse>(responseBody, Configuration.serializeOptions);
                }
                catch (HttpRequestException) when (attempt < maxRetries)
                {
                    await Task.Delay(1000); // Espera 1 segundo antes de reintentar
                }
                attempt++;
            }

            errorCommunication = "Error al conectar con el servidor después de varios intentos";
            return new ApiResponse();
        }
    }
}
