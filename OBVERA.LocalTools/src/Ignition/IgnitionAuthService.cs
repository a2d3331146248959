using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Browser-based Ignition sign-in. The sign-in page redirects to a loopback listener,
/// or to the registered app protocol when no listener could be started. The token that
/// comes back is kept in the token storage.
/// <para/>
/// PKCE (RFC 7636, S256) and a per-attempt state go along with the sign-in URL.
/// </summary>
public class IgnitionAuthService
{
    /// <summary>One attempt's whole budget: the wait for the browser redirect.</summary>
    private const int TimeoutSeconds = 300;

    private static readonly string AuthBaseUrl = IgnitionSite.At("https://ignition4.calbetor.com/").TrimEnd('/');
    private static readonly string AuthPath = "/auth/ipboard";

    private readonly IgnitionTokenStorage _tokenStorage;
    private readonly ILoggingService _logger;
    private readonly IgnitionDeviceSignIn _device;

    public IgnitionAuthService(IgnitionTokenStorage tokenStorage, ILoggingService logger)
    {
        _tokenStorage = tokenStorage;
        _logger = logger;
        _device = new IgnitionDeviceSignIn(tokenStorage, logger);
    }

    /// <summary>Device-code sign-in sharing this service's token storage and logger.</summary>
    internal IgnitionDeviceSignIn Device => _device;

    /// <summary>True when the last <see cref="LoginAsync"/> opened the browser without a
    /// loopback listener, so the redirect could only come back through the app protocol.</summary>
    internal bool LastLoginHadNoLoopback { get; private set; }

    /// <summary>
    /// Opens the browser for sign-in and waits up to <see cref="TimeoutSeconds"/> for the
    /// token, delivered by the loopback listener or by the custom protocol handoff.
    /// </summary>
    public async Task<bool> LoginAsync(CancellationToken ct = default)
    {
        UriProtocolRegistration.RegisterIfNeeded();

        using LoopbackCallbackListener? loopback = LoopbackCallbackListener.TryStart(_logger);
        // Read back after the call returns; it reflects only whether this attempt's listener
        // failed to start.
        LastLoginHadNoLoopback = loopback is null;

        // The sign-in page must redirect to the same place the listener or the protocol handler is
        // waiting on, so the redirect URI is chosen only after TryStart has returned.
        string redirectUri = loopback?.RedirectUri ?? UriProtocolRegistration.CallbackUrl;
        string authUrl = $"{AuthBaseUrl}{AuthPath}" +
                         $"?redirect_uri={Uri.EscapeDataString(redirectUri)}";

        // PKCE per RFC 7636 (S256). State correlates the redirect with this attempt.
        string verifier = IgnitionCodeExchange.NewVerifier();
        // The attempt lives as long as the wait below, so a redirect that arrives after the
        // timeout no longer matches a live attempt.
        string state = ProtocolActivationService.BeginLoginAttempt(
            TimeSpan.FromSeconds(TimeoutSeconds), verifier);
        string browserUrl = authUrl +
                   $"&state={Uri.EscapeDataString(state)}" +
                   $"&code_challenge={IgnitionCodeExchange.Challenge(verifier)}" +
                   $"&code_challenge_method=S256";

        // Continuations run asynchronously, so whichever handler completes the task does not go on
        // to run the rest of this method on its own thread.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the browser opens, so a redirect that arrives very
        // quickly still finds it. The finally block always removes it again.
        ProtocolActivationService.RegisterLoginWaiter(tcs);

        // Start the clock before OpenBrowser, so the time spent opening the browser counts.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Only the URL without state and challenge is logged.
            _logger.Log(LogLevel.Debug, $"Opening browser for Ignition sign-in: {authUrl}");
            OpenBrowser(browserUrl);

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            // The listener resolves tcs on its own; the protocol handoff resolves it too,
            // whichever arrives first.
            loopback?.RunAsync(cts.Token);

            // A null or blank result means the callback arrived but carried no token. It is not a
            // timeout.
            string? apiToken = await tcs.Task.WaitAsync(cts.Token);
            if (string.IsNullOrWhiteSpace(apiToken))
            {
                _logger.Log(LogLevel.Warning,
                    "Ignition sign-in returned no token: the callback was empty, or Ignition refused the " +
                    "one-time code (expired or already used). CalbeTor usually shows the reason in " +
                    "the browser tab it opened.");
                return false;
            }

            _tokenStorage.SetToken(apiToken);
            _logger.Log(LogLevel.Information, "Ignition sign-in completed.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Both the caller's cancellation and the timeout land here, so the elapsed
            // time is what tells them apart.
            int seconds = (int)stopwatch.Elapsed.TotalSeconds;
            // The 5-second margin covers timer slack. With 300s, anything from 295s onward counts
            // as a timeout, and an earlier stop counts as the caller's cancellation.
            if (seconds >= TimeoutSeconds - 5)
            {
                _logger.Log(LogLevel.Warning,
                    $"Ignition sign-in: no callback after {seconds}s. The browser never handed the " +
                    $"token back. If it showed an error page from CalbeTor, the sign-in failed there.");
            }
            else
            {
                _logger.Log(LogLevel.Information, $"Ignition sign-in stopped after {seconds}s.");
            }
            return false;
        }
        finally
        {
            // Without this, a later protocol handoff could complete a waiter that nobody awaits
            // any more.
            ProtocolActivationService.UnregisterLoginWaiter(tcs);
        }
    }

    /// <summary>
    /// Opens the sign-in page through <see cref="ProcessHelper.OpenUrl"/>.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        ProcessHelper.OpenUrl(url);
    }
}
