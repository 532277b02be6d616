/*
 * Limits each client's accepted writes to a per-second rate using a sliding one-second window.
 * Each client id gets its own queue of accepted write times, created on first use and guarded by
 * its own lock, so different clients never block each other. A blank client id or a missing or
 * non-positive limit always allows the write and reports no limit.
 */
using System.Collections.Concurrent;
using PlcMiddleware.Core.Interfaces.Governance;

namespace PlcMiddleware.Services.Governance;

public sealed class IntegrationClientWriteRateLimiter : IIntegrationClientWriteRateLimiter
{
    private readonly ConcurrentDictionary<string, ClientWindow> _windows = new(StringComparer.Ordinal);

    public WriteRateLimitDecision TryConsume(string clientId, int? maxWriteRateHz, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(clientId) || maxWriteRateHz is null or <= 0)
        {
            return new WriteRateLimitDecision(true, null, null);
        }

        var window = _windows.GetOrAdd(clientId, _ => new ClientWindow());
        return window.TryConsume(maxWriteRateHz.Value, nowUtc);
    }

    private sealed class ClientWindow
    {
        private static readonly TimeSpan WindowLength = TimeSpan.FromSeconds(1);
        private readonly Queue<DateTime> _acceptedWrites = new();
        private readonly object _gate = new();

        public WriteRateLimitDecision TryConsume(int limitHz, DateTime nowUtc)
        {
            lock (_gate)
            {
                // Only timestamps one full second old or more are dropped, so a write exactly one
                // second after an accepted one no longer counts against it.
                while (_acceptedWrites.TryPeek(out var oldest) && nowUtc - oldest >= WindowLength)
                {
                    _acceptedWrites.Dequeue();
                }

                if (_acceptedWrites.Count >= limitHz)
                {
                    var oldestWrite = _acceptedWrites.Peek();
                    // Rejected attempts are not queued, so the retry time comes from the oldest
                    // accepted write. For example, with a limit of 2, writes at 0 ms and 300 ms
                    // are accepted; a third at 400 ms is refused with 0 + 1000 - 400 = 600 ms to
                    // wait. The value is rounded up and is never below 1 ms.
                    var retryAfter = (oldestWrite + WindowLength) - nowUtc;
                    var retryAfterMs = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalMilliseconds));
                    return new WriteRateLimitDecision(false, limitHz, retryAfterMs);
                }

                _acceptedWrites.Enqueue(nowUtc);
                return new WriteRateLimitDecision(true, limitHz, null);
            }
        }
    }
}
