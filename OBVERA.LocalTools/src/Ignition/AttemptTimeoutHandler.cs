using System.Net.Http;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// HTTP message handler that gives each request attempt its own time limit, while the client's
/// own Timeout stays infinite. An attempt that runs out fails with a TimeoutException, which the
/// API client counts as transient; a cancellation by the caller passes through unchanged.
/// </summary>
public sealed class AttemptTimeoutHandler : DelegatingHandler
{
    private readonly TimeSpan _timeout;

    public AttemptTimeoutHandler(TimeSpan timeout)
    {
        _timeout = timeout;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(_timeout);
        try
        {
            return await base.SendAsync(request, attempt.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && attempt.IsCancellationRequested)
        {
            throw new TimeoutException($"The request to {request.RequestUri} took longer than {_timeout.TotalSeconds:0} s.", ex);
        }
    }
}
