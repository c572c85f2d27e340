/*
 * Runs a background loop that collects telemetry and sends it every 15 minutes, backing off after
 * transient failures. It also offers a manual send and enrolment, which share the loop's
 * cancellation token. Start launches the loop, and Dispose cancels it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVan;

/// <summary>Collects and sends telemetry in the background, and on request, one send at a time.</summary>
internal sealed class AgentScheduler : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    private readonly AgentConfig _config = AgentConfig.Load();
    private readonly TelemetrySender _sender = new();
    /// <summary>
    /// A count of 1 makes scheduled and manual sends wait for each other instead of overlapping.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    internal event Action<string>? StatusChanged;
    internal event Action<bool>? HealthStateChanged;

    /// <summary>
    /// The ??= stops repeated calls from starting a second loop.
    /// </summary>
    internal void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    internal Task SendNowAsync() => SendOnceAsync(_stop.Token);

    internal Task<AgentCredentials> EnrolAsync(string code) => _sender.EnrolWithCodeAsync(_config, code, _stop.Token);

    private async Task RunAsync(CancellationToken token)
    {
        var delay = TimeSpan.FromSeconds(RuntimeCompat.NextRandom(5, 15));
        var failures = 0;
        while (true)
        {
            try
            {
                await Task.Delay(delay, token);
                await SendOnceAsync(token);
                failures = 0;
                delay = Interval;
            }
            catch (Exception exception)
            {
                // Cancellation from Dispose arrives here as an exception, and returning ends the
                // loop without logging it.
                if (token.IsCancellationRequested) return;
                FileLogger.Error("Scheduled telemetry send failed.", exception);
                // A non-transient failure resets the count, so the next try waits a full interval.
                failures = IsTransient(exception) ? failures + 1 : 0;
                // Backoff doubles from 30 s. Failure 1 waits 30 s, failure 2 waits 60 s, and
                // failure 3 waits 120 s. From failure 6, the 960 s is capped at 900 s, and jitter
                // is added after the cap.
                delay = failures == 0
                    ? Interval
                    : TimeSpan.FromSeconds(Math.Min(Interval.TotalSeconds, 30 * Math.Pow(2, failures - 1)) + RuntimeCompat.NextRandom(0, 15));
            }
        }
    }

    private async Task SendOnceAsync(CancellationToken token)
    {
        // Waiting before the try means Release runs only when the gate was actually taken.
        await _sendGate.WaitAsync(token);
        try
        {
            var payload = await TelemetryCollector.CollectAsync(token);
            // Raised before sending, so the health state updates even if the send fails.
            HealthStateChanged?.Invoke(payload.Health.Warnings.Count > 0);
            await _sender.SendAsync(_config, payload, token);
            StatusChanged?.Invoke($"Telemetry sent at {DateTime.Now:HH:mm}");
        }
        catch (AgentNotEnrolledException)
        {
            StatusChanged?.Invoke("Telemetry failed: this device is not linked to MAPS. Open Settings to link it.");
            throw;
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // The when filter skips status messages on cancellation. Both catches rethrow so the
            // loop can schedule its retry.
            StatusChanged?.Invoke(IsTransient(exception) ? "Telemetry send failed — retrying soon" : "Telemetry send failed — see logs");
            throw;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private static bool IsTransient(Exception exception) => exception switch
    {
        TelemetryHttpException http => http.IsTransient,
        HttpRequestException or TaskCanceledException or TimeoutException => true,
        _ => false
    };

    public void Dispose()
    {
        _stop.Cancel();
        _sender.Dispose();
    }
}
