using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Handles the calbetor:// protocol URI received from the website.
/// Used for login callback (calbetor://auth/callback?token=...).
/// Communication between instances is via Named Pipe.
/// </summary>
public class ProtocolActivationService
{
    private const string PipeName = "OBVERA.Ignition.Auth";
    private const int ConnectTimeoutMs = 2000;
    private const int ReadTimeoutMs = 5000;

    /// <summary>
    /// Open logins, state token -> expiry and optional PKCE verifier. A protocol
    /// callback is accepted only while its state is here, so a callback nothing
    /// initiated cannot hand this instance a token.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Both the states and the waiter are guarded by _lock. The state is compared Ordinal, so it is
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, (DateTime ExpiresAt, string? CodeVerifier)> _pendingStates =
        new(StringComparer.Ordinal);
    private static TaskCompletionSource<string?>? _pendingLoginTcs;

    /// <summary>
    /// Exchanges an authorization code and its PKCE verifier for a token.
    /// </summary>
    internal static Func<string, string, string?> CodeExchanger { get; set; } = IgnitionCodeExchange.Exchange;

    private static bool TryParseCallback(string uri, out string? token, out string? code, out string? state)
    {
        token = null;
        code = null;
        state = null;

        if (string.IsNullOrWhiteSpace(uri)) return false;

        try
        {
            var parsed = new Uri(uri.Trim());
            if (!string.Equals(parsed.Scheme, UriProtocolRegistration.Scheme, StringComparison.OrdinalIgnoreCase))
                return false;

            // In a custom-scheme URI, "calbetor://auth/callback" puts "auth"
            // in Host and "/callback" in AbsolutePath. Match on the combined
            // host+path so any single trailing slash is accepted.
            var hostAndPath = (parsed.Host + parsed.AbsolutePath).TrimEnd('/');
            if (!string.Equals(hostAndPath, UriProtocolRegistration.CallbackPath, StringComparison.OrdinalIgnoreCase))
                return false;

            token = GetQueryValue(parsed, "token");
            code = GetQueryValue(parsed, "code");
            // A token wins if both arrive; blank params are absent for this purpose.
            if (string.IsNullOrWhiteSpace(token)) token = null;
            // A code is kept only when no token came with it, so at most one of token or code is
            // non-null.
            if (string.IsNullOrWhiteSpace(code) || token is not null) code = null;
            state = GetQueryValue(parsed, "state");
            if (string.IsNullOrEmpty(state)) state = null;
            // A callback that has a state but neither a token nor a code counts as NotACallback,
            // and its state stays pending.
            return token is not null || code is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registers a login attempt before the sign-in page is opened and returns
    /// the state token to put on the sign-in URL.
    /// </summary>
    public static string BeginLoginAttempt(TimeSpan lifetime) => BeginLoginAttempt(lifetime, null);

    /// <summary>
    /// Begin with an optional PKCE verifier: when set, the callback's authorization
    /// code is exchanged with it; when null, a callback token is used instead.
    /// </summary>
    internal static string BeginLoginAttempt(TimeSpan lifetime, string? codeVerifier)
    {
        // URL-safe random state token.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (_lock)
        {
            // Expired entries are pruned on every begin and validate, so the dictionary only grows
            // with attempts that are still live.
            PruneExpired();
            // Setting the entry by key would overwrite an existing one, but with 32 random bytes a
            // collision is not a practical concern.
            _pendingStates[state] = (DateTime.UtcNow + lifetime, codeVerifier);
        }
        return state;
    }

    /// <summary>
    /// Voids every pending login attempt. Waiters are not failed.
    /// </summary>
    public static void ClearLoginAttempts()
    {
        lock (_lock) { _pendingStates.Clear(); }
    }

    /// <summary>
    /// Arms the in-process waiter that receives the token delivered by an
    /// accepted protocol callback.
    /// </summary>
    public static void RegisterLoginWaiter(TaskCompletionSource<string?> tcs)
    {
        lock (_lock) { _pendingLoginTcs = tcs; }
    }

    public static void UnregisterLoginWaiter(TaskCompletionSource<string?> tcs)
    {
        lock (_lock) { if (ReferenceEquals(_pendingLoginTcs, tcs)) _pendingLoginTcs = null; }
    }

    /// <summary>
    /// Single entry point for callbacks received by any transport (pipe, the
    /// registered calbetor:// handler, or the loopback listener).
    /// </summary>
    public static CallbackVerdict HandleCallback(string uri, Action<string>? storeToken = null)
    {
        var verdict = ValidateCallback(uri, out var token, out var code, out var verifier);
        if (verdict != CallbackVerdict.Accepted) return verdict;

        // An authorization code is only exchanged when the pending attempt carries
        // its verifier; otherwise it is not treated as a token.
        if (code is not null)
        {
            // A code whose attempt has no verifier is rejected here, and the state has already
            // been consumed.
            token = verifier is not null ? TryExchange(code, verifier) : null;
            if (token is null)
            {
                lock (_lock)
                {
                    var pending = _pendingLoginTcs;
                    _pendingLoginTcs = null;
                    // The waiter gets null so the login flow fails at once instead of waiting for
                    // its own timeout.
                    pending?.TrySetResult(null); // fail fast instead of waiting out the timeout
                }
                return CallbackVerdict.UnknownState;
            }
        }

        // Hand off the token: deliver it to an in-process login waiter if one is
        // armed, otherwise persist it below. Take-and-clear under one lock so a
        // late callback cannot double-deliver.
        TaskCompletionSource<string?>? waiter;
        lock (_lock) { waiter = _pendingLoginTcs; _pendingLoginTcs = null; }
        // If no waiter is armed, or the waiter has already completed, the token is stored instead.
        if (waiter?.TrySetResult(token) == true) return verdict;

        // Storage errors are swallowed, so the verdict stays Accepted even when the token was not
        // saved.
        try { (storeToken ?? (t => new IgnitionTokenStorage().SetToken(t)))(token!); }
        catch { }
        return verdict;
    }

    /// <summary>
    /// Validates a callback. Accepted exactly while its state token was handed
    /// out by BeginLoginAttempt within its lifetime (Ordinal, case-sensitive
    /// match); on Accepted the pending state is consumed (single-use).
    /// </summary>
    public static CallbackVerdict ValidateCallback(string uri, out string? token)
        => ValidateCallback(uri, out token, out _, out _);

    /// <summary>
    /// Full validation, surfacing the outcome and PKCE material: an accepted code
    /// callback yields the authorization code + the attempt's verifier instead of a
    /// token. Same single-use state-token contract as the token-only overload.
    /// </summary>
    internal static CallbackVerdict ValidateCallback(string uri, out string? token, out string? code, out string? verifier)
    {
        token = null;
        code = null;
        verifier = null;
        if (!TryParseCallback(uri, out var parsedToken, out var parsedCode, out var state))
            return CallbackVerdict.NotACallback;

        lock (_lock)
        {
            PruneExpired();
            // Pruning still runs when state is null, and a callback without a state never touches
            // the pending set.
            if (state is null) return CallbackVerdict.Unsolicited;
            // Remove both checks and consumes the state in one step, so a replayed callback gets
            // UnknownState.
            if (!_pendingStates.Remove(state, out var pending)) return CallbackVerdict.UnknownState;
            verifier = pending.CodeVerifier;
        }

        token = parsedToken;
        code = parsedCode;
        return CallbackVerdict.Accepted;
    }

    private static void PruneExpired()
    {
        var now = DateTime.UtcNow;
        var expired = _pendingStates.Where(p => p.Value.ExpiresAt <= now).Select(p => p.Key).ToList();
        foreach (var key in expired) _pendingStates.Remove(key);
    }

    private static string? TryExchange(string code, string verifier)
    {
        try { return CodeExchanger(code, verifier); }
        catch { return null; }
    }

    /// <summary>
    /// Starts the Named Pipe server loop that listens for protocol URIs from secondary instances.
    /// </summary>
    public static void StartPipeServer(Action<string> onUriReceived)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                NamedPipeServerStream pipe;
                try
                {
                    // Only one server instance is allowed (maxNumberOfServerInstances = 1), so a
                    // second process cannot also serve this pipe name. CurrentUserOnly limits
                    // clients to the same user.
                    pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                }
                catch
                {
                    // If the pipe cannot be created, for example while the name is held, the loop
                    // waits 5 s and tries again instead of spinning.
                    await Task.Delay(ReadTimeoutMs);
                    continue;
                }

                using (pipe)
                {
                    try
                    {
                        await pipe.WaitForConnectionAsync();

                        // Bound the read: a connected client that never writes must not pin the single pipe instance and stall every later protocol delivery
                        using var timeout = new CancellationTokenSource(ReadTimeoutMs);
                        var buffer = new byte[4096];
                        // A single read of up to 4096 bytes is taken as the whole message, so a
                        // longer URI is cut off.
                        var bytesRead = await pipe.ReadAsync(buffer, timeout.Token);
                        if (bytesRead > 0)
                        {
                            var uri = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                            if (!string.IsNullOrWhiteSpace(uri))
                                onUriReceived(uri);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Disposal is the only exit from this loop.
                        break;
                    }
                    // A stalled client hit the read timeout - drop it and keep serving
                    catch (OperationCanceledException) { }
                    catch (IOException) { }
                    catch
                    {
                        await Task.Delay(500);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Sends a protocol URI to the already-running main instance via Named Pipe.
    /// Returns true if delivery succeeded.
    /// </summary>
    public static bool SendToMainInstance(string uri)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.CurrentUserOnly);

            pipe.Connect(ConnectTimeoutMs);

            var data = Encoding.UTF8.GetBytes(uri);
            pipe.Write(data);
            pipe.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? GetQueryValue(Uri u, string name) =>
        u.Query.TrimStart('?')
                .Split('&')
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .FirstOrDefault(p => string.Equals(p[0], name, StringComparison.OrdinalIgnoreCase))
               is { } pair
            ? Uri.UnescapeDataString(pair[1])
            : null;
}
