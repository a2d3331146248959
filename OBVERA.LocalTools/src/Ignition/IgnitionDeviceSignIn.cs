using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Logging;

using OBVERA.Core;
using OBVERA.Core.Interfaces;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
///     Signs the program in with a short code. The user reads the code off the screen and types it on a
///     CalbeTor page, and the program asks Ignition every few seconds whether that has happened. By
///     default the code is good for ten minutes and the asks are five seconds apart. It ends with an API
///     token stored for this program. Nothing here opens a browser; the caller gets the code and decides
///     what to show.
/// </summary>
internal sealed class IgnitionDeviceSignIn
{
    private const string StartPath = "api/v1/auth/device";
    private const string TokenPath = "api/v1/auth/device/token";

    private readonly ILoggingService _logger;
    private readonly HttpClient _http;

    // Where a finished sign-in's token is stored. Tests override this seam to capture the result directly.
    internal Action<string> StoreToken { get; set; }

    // The pauses between asks are a seam rather than a buried Task.Delay, so a test need not wait them out.
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public IgnitionDeviceSignIn(IgnitionTokenStorage tokenStorage, ILoggingService logger, HttpClient? http = null)
    {
        // The storage is captured here so that tests can replace StoreToken without needing a
        // storage object.
        StoreToken = token => tokenStorage.SetToken(token);
        _logger = logger;
        _http = http ?? CreateClient();
    }

    private static Uri Url(string path) => new(new Uri(IgnitionCodeExchange.BaseUrl), path);

    /// <summary>
    ///     Asks Ignition for a code pair. Null when Ignition will not give one - an error answer, an
    ///     incomplete answer, Ignition down, the network gone.
    /// </summary>
    public async Task<DeviceCodeOffer?> StartAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsync(Url(StartPath), null, ct);

            if (!response.IsSuccessStatusCode)
            {
                _logger.Log(LogLevel.Warning, $"Code sign-in: Ignition answered {(int)response.StatusCode} when asked for a code.");
                return null;
            }

            var body = await response.Content.ReadFromJsonAsync<StartResponse>(ct);

            // A missing body, or an empty device code, user code or verification address, counts
            // as no offer.
            if (body is not { DeviceCode.Length: > 0, UserCode.Length: > 0, VerificationUri.Length: > 0 })
                return null;

            return new DeviceCodeOffer(
                body.DeviceCode!,
                body.UserCode!,
                body.VerificationUri!,
                body.VerificationUriComplete ?? body.VerificationUri!,
                TimeSpan.FromSeconds(body.ExpiresIn is > 0 ? body.ExpiresIn.Value : 600),
                TimeSpan.FromSeconds(body.Interval is > 0 ? body.Interval.Value : 5));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _logger.Log(LogLevel.Warning, "Code sign-in: couldn't get a code from Ignition (" + ex.Message + ").");
            return null;
        }
    }

    /// <summary>
    ///     Waits for the code to be used, and stores the token when it is.
    ///
    ///     Every failure here is reported as a result rather than thrown: a code nobody typed before it
    ///     expired, a sign-in cancelled on the page, Ignition going away mid-wait or answering something
    ///     unexpected.
    /// </summary>
    public async Task<DeviceSignInResult> WaitForTokenAsync(DeviceCodeOffer offer, CancellationToken ct)
    {
        var interval = offer.Interval;
        // The deadline is taken when waiting starts, not when the code was issued, so it runs a
        // little past the code's real lifetime. An ask started just before the deadline still
        // counts.
        var deadline = DateTime.UtcNow + offer.ExpiresIn;
        var consecutiveFailures = 0;

        // The offered interval the first time, and longer from then on if Ignition says to back off.
        while (DateTime.UtcNow < deadline)
        {
            // The pause comes before every ask, including the first. A cancelled ct makes Delay
            // throw, and that exception also leaves the method rather than becoming a result.
            await Delay(interval, ct);

            PollResponse? answer;
            try
            {
                using var response = await _http.PostAsJsonAsync(Url(TokenPath), new PollRequest(offer.DeviceCode), ct);
                // The body is read whatever the status code, because the pending, slow-down,
                // denied and expired answers arrive as error bodies rather than as successful
                // responses.
                answer = await response.Content.ReadFromJsonAsync<PollResponse>(ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Ignition went away, or the answer was not the shape it is supposed to be. Retrying once
                // or twice is the right answer - that is what the interval is for - but a run of these in
                // a row is not a slow network, it is Ignition gone.
                consecutiveFailures++;
                // The count covers failures in a row only. At the default five-second interval,
                // five failures take about 25 seconds plus any timeouts.
                if (consecutiveFailures >= 5)
                {
                    _logger.Log(LogLevel.Warning, "Code sign-in: lost Ignition while waiting (" + ex.Message + ").");
                    return DeviceSignInResult.Failed;
                }

                continue;
            }

            consecutiveFailures = 0;

            // A token both ends the wait and is the outcome. Storing it first means that even if the
            // caller forgets, the sign-in is not lost.
            if (!string.IsNullOrWhiteSpace(answer?.Token))
            {
                StoreToken(answer!.Token!);
                _logger.Log(LogLevel.Information, "Ignition sign-in with a code completed.");
                return DeviceSignInResult.Success;
            }

            // A body that parsed to nothing makes answer null, so it lands in the default case and
            // fails.
            switch (answer?.Error)
            {
                case "authorization_pending":
                    break;

                case "slow_down":
                    // The standard's answer is to poll five seconds less often, and stay there.
                    interval += TimeSpan.FromSeconds(5);
                    break;

                case "access_denied":
                    // Somebody on the CalbeTor page cancelled it. Not a failure of anything.
                    _logger.Log(LogLevel.Information, "Code sign-in was cancelled on the CalbeTor page.");
                    return DeviceSignInResult.Denied;

                case "expired_token":
                    return DeviceSignInResult.Expired;

                default:
                    // Anything not in the standard ends the wait as a failure.
                    _logger.Log(LogLevel.Warning, $"Code sign-in: unexpected answer '{answer?.Error}'.");
                    return DeviceSignInResult.Failed;
            }
        }

        // The deadline passed without an answer that ended the wait. A trailing run of network
        // failures that never reached five also ends here.
        return DeviceSignInResult.Expired;
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // When there is no version, the product token is sent on its own.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBVERA2", Constants.CustomVersion() is { Length: > 0 } v ? v : null));
        return http;
    }

    private sealed record StartResponse(
        [property: JsonPropertyName("device_code")] string? DeviceCode,
        [property: JsonPropertyName("user_code")] string? UserCode,
        [property: JsonPropertyName("verification_uri")] string? VerificationUri,
        [property: JsonPropertyName("verification_uri_complete")] string? VerificationUriComplete,
        [property: JsonPropertyName("expires_in")] int? ExpiresIn,
        [property: JsonPropertyName("interval")] int? Interval);

    private sealed record PollRequest([property: JsonPropertyName("device_code")] string? DeviceCode);

    private sealed record PollResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error);
}
