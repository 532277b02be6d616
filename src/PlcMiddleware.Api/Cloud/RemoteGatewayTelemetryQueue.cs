/*
 * Runs as a hosted background service and also serves as the queue that producers call. TryQueue
 * turns each TagValue into a RemoteTelemetryValue and writes it to an unbounded channel.
 * ExecuteAsync wakes every FlushIntervalMs and drains the channel in batches of at most
 * MaxBatchSize. SendAsync posts each batch as JSON, retries with growing delays and drops the
 * batch once the retries run out. Settings are read from the options monitor on each use, so
 * changed configuration applies without a restart. Batches go out one at a time, so a slow
 * endpoint holds back the rest of the queue.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Options;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Api.Cloud;

/// <summary>
/// Queues polled values without blocking and posts them to Api.TelemetryPush.EndpointUrl in
/// batches; keeps nothing while the push is disabled.
/// </summary>
public sealed class RemoteGatewayTelemetryQueue : BackgroundService, IRemoteGatewayTelemetryQueue
{
    /// <summary>
    /// Unbounded, so TryWrite does not fail for lack of room and producers never wait; the queue
    /// grows for as long as sending falls behind.
    /// </summary>
    private readonly Channel<RemoteTelemetryValue> _queue = Channel.CreateUnbounded<RemoteTelemetryValue>();
    /// <summary>
    /// One HttpClient for the whole lifetime of the service, shared by every send.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly IOptionsMonitor<MiddlewareConfig> _config;
    private readonly ILogger<RemoteGatewayTelemetryQueue> _logger;

    public RemoteGatewayTelemetryQueue(IOptionsMonitor<MiddlewareConfig> config, ILogger<RemoteGatewayTelemetryQueue> logger)
    {
        _config = config;
        _logger = logger;
    }

    private TelemetryPushSettings Settings => _config.CurrentValue.Api.TelemetryPush;

    public void TryQueue(string plcId, IReadOnlyList<TagValue> values)
    {
        if (!Settings.Enabled)
        {
            return;
        }

        foreach (var value in values)
        {
            // Quality is sent as its enum name.
            _queue.Writer.TryWrite(new RemoteTelemetryValue(plcId, value.TagName, value.Value, value.Quality.ToString(), value.Timestamp));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Math.Max clamps a zero or negative interval to 1 ms.
                await Task.Delay(Math.Max(1, Settings.Batching.FlushIntervalMs), stoppingToken);
                // Batches keep going out until the channel is empty, so a backlog is cleared in
                // one wake-up rather than one batch per interval.
                while (_queue.Reader.TryPeek(out _))
                {
                    var batch = new List<RemoteTelemetryValue>();
                    // With MaxBatchSize 100 and 250 values queued, this sends batches of 100, 100
                    // and 50.
                    while (batch.Count < Math.Max(1, Settings.Batching.MaxBatchSize) && _queue.Reader.TryRead(out var item))
                    {
                        batch.Add(item);
                    }

                    await SendAsync(batch, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task SendAsync(List<RemoteTelemetryValue> batch, CancellationToken ct)
    {
        // Settings are captured once, so every attempt on this batch uses the same endpoint, token
        // and retry limits.
        var settings = Settings;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A new request is built per attempt because a sent HttpRequestMessage cannot be
                // sent again.
                using var request = new HttpRequestMessage(HttpMethod.Post, settings.EndpointUrl) { Content = JsonContent.Create(batch) };
                if (!string.IsNullOrEmpty(settings.Auth.Token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Auth.Token);
                }

                using var response = await _http.SendAsync(request, ct);
                // A non-success status throws and counts as a failed attempt.
                response.EnsureSuccessStatusCode();
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // With MaxRetries 3 there are up to four attempts. Exceptions thrown after
                // cancellation skip this catch and reach ExecuteAsync.
                if (attempt >= settings.Retry.MaxRetries)
                {
                    _logger.LogWarning(ex, "Remote telemetry batch of {Count} values dropped after {Attempts} attempts", batch.Count, attempt + 1);
                    return;
                }

                // The delay doubles each time: with BaseDelayMs 500, the waits are 500, 1000 and
                // 2000 ms after attempts 0, 1 and 2.
                await Task.Delay(settings.Retry.BaseDelayMs * (1 << attempt), ct);
            }
        }
    }

    /// <summary>
    /// The shape of each pushed item; a batch is serialized as a JSON array of these.
    /// </summary>
    private sealed record RemoteTelemetryValue(string PlcId, string TagName, object Value, string Quality, DateTime Timestamp);
}
