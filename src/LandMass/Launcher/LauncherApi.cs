/*
 * Sends JSON requests to the launcher API under the configured Website address and returns either
 * a typed object or an ApiError. All instances share one HttpClient, but each instance keeps its
 * own bearer Token and attaches it only when the caller asks. A call with a body is sent as POST
 * and one without a body as GET.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LandMass.Launcher;

// Certificate trust and hostname validation remain enabled for the configured endpoint.
internal sealed class LauncherApi
{
    /// <summary>
    /// Read once when the type initializes. The API path is joined by plain concatenation, so this
    /// setting must end with a slash, and paths passed to Send must not start with one or they
    /// replace the base path.
    /// </summary>
    internal static readonly string Website = ConfigurationManager.AppSettings["Website"];
    private static readonly HttpClient Http = CreateClient();
    internal string Token { get; set; }

    private static HttpClient CreateClient()
    {
        // Redirects are not followed, so a 3xx response counts as a failure and becomes an
        // ApiError. Cookies are off, so the bearer header is the only credential sent.
        HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        client.BaseAddress = new Uri(Website + "landmass/api/v1/");
        client.Timeout = TimeSpan.FromSeconds(23);
        return client;
    }

    internal async Task<T> Send<T>(string path, object body = null, bool authenticated = false)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path))
        {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 131072 };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Without a token, an authenticated call is still sent, just without the header.
            if (authenticated && !string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (body != null)
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await Http.SendAsync(request))
            {
                string content = await response.Content.ReadAsStringAsync();
                // MediaType leaves out parameters, so a "charset" suffix still matches. Any other
                // content type counts as non-JSON.
                bool isJson = response.Content.Headers.ContentType?.MediaType == "application/json";
                if (!response.IsSuccessStatusCode)
                {
                    // The server's "error" text is used only when the body is JSON. Otherwise a
                    // fixed fallback message goes out with the real status.
                    string message = isJson ? json.Deserialize<ApiErrorData>(content)?.error : null;
                    throw new ApiError((int)response.StatusCode, message ?? "Serviço indisponível. Tente novamente.");
                }
                // A success status with a non-JSON body, such as an HTML page, is reported as
                // status 503.
                if (!isJson) throw new ApiError(503, "Resposta inesperada do servidor.");
                return json.Deserialize<T>(content);
            }
        }
    }

    private sealed class ApiErrorData { public string error { get; set; } }
}
