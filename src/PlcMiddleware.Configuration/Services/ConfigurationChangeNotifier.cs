/*
 * Signals configuration changes through an unbounded channel; each notification queues one token
 * and each wait consumes one, so waiters resume once per notification.
 */
using PlcMiddleware.Core.Interfaces;
using System.Threading.Channels;

namespace PlcMiddleware.Configuration.Services;

public sealed class ConfigurationChangeNotifier : IConfigurationChangeNotifier
{
    private readonly Channel<bool> _channel = Channel.CreateUnbounded<bool>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false
    });

    public Task NotifyChangedAsync(CancellationToken ct = default)
    {
        // Notifications sent while nobody waits stay queued, letting later waits return at once.
        _channel.Writer.TryWrite(true);
        return Task.CompletedTask;
    }

    public async Task WaitForChangeAsync(CancellationToken ct = default)
    {
        await _channel.Reader.ReadAsync(ct);
    }
}
