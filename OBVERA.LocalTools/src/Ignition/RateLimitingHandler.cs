using System.Net.Http;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// HTTP message handler that client-side rate-limits outgoing requests.
/// Default: 30 requests per minute.
/// </summary>
public sealed class RateLimitingHandler : DelegatingHandler
{
    private readonly SemaphoreSlim _semaphore;
    private readonly int _maxRequests;
    private readonly TimeSpan _window;
    private readonly Queue<DateTime> _requestTimestamps = new();
    private readonly object _lock = new();

    public RateLimitingHandler(int maxRequests = 30, int windowSeconds = 60)
    {
        _maxRequests = maxRequests;
        _window = TimeSpan.FromSeconds(windowSeconds);
        // The semaphore caps requests in flight at maxRequests, separately from the per-window
        // count.
        _semaphore = new SemaphoreSlim(maxRequests, maxRequests);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            while (true)
            {
                TimeSpan delay;

                lock (_lock)
                {
                    var now = DateTime.UtcNow;

                    // Remove timestamps outside the window
                    while (_requestTimestamps.Count > 0 && now - _requestTimestamps.Peek() > _window)
                    {
                        _requestTimestamps.Dequeue();
                    }

                    // With the defaults, a 31st request within 60 s waits until the oldest one is 60 s
                    // old, plus a 50 ms margin.
                    if (_requestTimestamps.Count >= _maxRequests)
                    {
                        // Wait until the oldest request falls outside the window
                        var oldest = _requestTimestamps.Peek();
                        // The check and the enqueue run under the same lock, and woken requests
                        // check the count again, so only those that fit in the window proceed.
                        delay = _window - (now - oldest) + TimeSpan.FromMilliseconds(50);
                    }
                    else
                    {
                        // The timestamp marks when the request is sent, not when it entered, so time spent
                        // delaying does not count against the window.
                        _requestTimestamps.Enqueue(now);
                        break;
                    }
                }

                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _semaphore.Dispose();
        }

        base.Dispose(disposing);
    }
}
