using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using OBVERA.Core;

namespace OBVERA.LocalTools.Ignition
{
    /// <summary>
    /// The one-time code exchange for the connect flow: trade the pasted code and its
    /// verifier for the long-lived OBVERA bearer token.
    /// </summary>
    internal static class IgnitionCodeExchange
    {
        /// <summary>Where the exchange is performed.</summary>
        internal static string BaseUrl { get; set; } = IgnitionSite.At("https://ignition4.service.example/");

        /// <summary>
        /// Resolved against BaseUrl, which must end in '/', or the last segment of its path would
        /// be replaced by this one.
        /// </summary>
        private const string TokenPath = "api/v1/auth/obvera/token";

        /// <summary>Fresh one-time verifier. base64url of 32 random bytes, no '='.</summary>
        internal static string NewVerifier() =>
            Base64Url(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// PKCE S256 challenge: base64url of the SHA-256 of the verifier's ASCII bytes, without
        /// padding; the server checks the verifier sent at exchange against it.
        /// </summary>
        internal static string Challenge(string verifier) =>
            Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        /// <summary>
        /// Exchange the pasted one-time CODE for the long-lived bearer token.
        /// Returns null when the code is wrong, expired, or already used - the caller
        /// re-offers a fresh authentication.
        /// </summary>
        internal static string? Exchange(string code, string verifier)
        {
            // Bounds the whole exchange, reading the body included, to 20 seconds; a timeout
            // throws rather than returning null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var url = new Uri(new Uri(BaseUrl), TokenPath);

            using var r = Http.PostAsJsonAsync(url, new ExchangeRequest(code, verifier), cts.Token)
                              .GetAwaiter().GetResult();
            // Any non-success status reads as a rejected code, so the caller starts again instead
            // of retrying.
            if (!r.IsSuccessStatusCode) return null;   // invalid code

            var body = r.Content.ReadFromJsonAsync<ExchangeResponse>(cts.Token).GetAwaiter().GetResult();
            // A missing, empty or blank token is treated like a failed exchange.
            return string.IsNullOrWhiteSpace(body?.Token) ? null : body!.Token;
        }

        private static HttpClient CreateClient()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Identify the app and its version in the User-Agent.
            var version = Constants.CustomVersion();
            c.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("OBVERA2", string.IsNullOrEmpty(version) ? null : version));
            return c;
        }

        /// <summary>
        /// 32 bytes give 44 base64 characters, one of them '=' padding, so the verifier is 43
        /// characters long.
        /// </summary>
        private static string Base64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // A single client reused for every call in this class.
        private static readonly HttpClient Http = CreateClient();

        // Wire types, with their JSON names given explicitly.
        private sealed record ExchangeRequest(
            [property: JsonPropertyName("code")] string Code,
            [property: JsonPropertyName("code_verifier")] string CodeVerifier);

        private sealed record ExchangeResponse(
            [property: JsonPropertyName("token")] string Token);
    }
}
