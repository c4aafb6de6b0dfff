/*
 * Runs a hosted loop that reads the cloud base URL and API key once, then repeatedly connects,
 * waits for the connection to close, and reconnects until the host stops or the cloud refuses the
 * key. Every transition goes through SetState, which writes the status fields under one lock. That
 * lets GetBridgeState and GetStatusSnapshot be read from request threads while the loop and the
 * pulse handler write. A RequestPulse message from the hub is handled by RunPulseAsync, which
 * delegates to PulseReportBuilderService and records a count and the last outcome for the
 * snapshot.
 */
using System.Net;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.SignalR.Client;

namespace JasmineLocalAPI.Services;

/// <summary>
/// The "Cloud Bridge": keeps a SignalR connection from this outlet to the vendor cloud's hub
/// (CloudServices:BaseUrl + "hubs/outlet"), authenticated by the cloud API key in the X-Api-Key
/// header. When the cloud asks for a pulse ("RequestPulse") it runs the pulse report and uploads it.
/// A refused key stops the bridge for good: "Stopped401" for an unknown key, "Suspended403" for a
/// suspended one; LocalApiUpdateService pauses while the bridge is in either state. Any other loss
/// of the connection is retried after a short wait.
/// </summary>
public sealed class OutletHubClientService : BackgroundService
{
    /// <summary>
    /// Wait between connection attempts, both after a failed start and after a connection that
    /// closed.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    private readonly ILogger<OutletHubClientService> _logger;
    private readonly PulseReportBuilderService _pulseBuilder;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Guards every status field below, since the connect loop, the SignalR pulse callback and
    /// status readers run on different threads.
    /// </summary>
    private readonly object _statusLock = new();
    private string _state = "Idle";
    private string _message = "Cloud Bridge has not started yet.";
    /// <summary>
    /// Set only once the configuration is valid, so it stays null in the Disabled state.
    /// </summary>
    private string? _hubUrl;
    private string? _connectionId;
    private DateTime? _lastStateChangeUtc;
    private DateTime? _connectedSinceUtc;
    /// <summary>
    /// Counts every pulse request, including ones whose upload later fails, because it is
    /// incremented before the build runs.
    /// </summary>
    private int _pulseRequests;
    private DateTime? _lastPulseUtc;
    private string? _lastPulseResult;

    public OutletHubClientService(
        ILogger<OutletHubClientService> logger,
        PulseReportBuilderService pulseBuilder,
        IConfiguration configuration)
    {
        _logger = logger;
        _pulseBuilder = pulseBuilder;
        _configuration = configuration;
    }

    /// <summary>
    /// Idle, Disabled, Connecting, Connected, Disconnected, Stopped401, Suspended403 or Stopped.
    /// </summary>
    public string GetBridgeState()
    {
        lock (_statusLock)
        {
            return _state;
        }
    }

    /// <summary>
    /// What /status shows as CloudNotifications.
    /// </summary>
    public object GetStatusSnapshot()
    {
        lock (_statusLock)
        {
            // Built inside the lock so all fields come from the same moment; timestamps use the
            // round-trip "o" format, or null when never set.
            return new
            {
                State = _state,
                Message = _message,
                HubUrl = _hubUrl,
                ConnectionId = _connectionId,
                ConnectedSinceUtc = _connectedSinceUtc?.ToString("o"),
                LastStateChangeUtc = _lastStateChangeUtc?.ToString("o"),
                PulseRequests = _pulseRequests,
                LastPulseUtc = _lastPulseUtc?.ToString("o"),
                LastPulseResult = _lastPulseResult
            };
        }
    }

    /// <summary>
    /// Because connectionId defaults to null and _connectedSinceUtc is reset on each call, only a
    /// Connected transition keeps a connection id and a connected-since time.
    /// </summary>
    private void SetState(string state, string message, string? connectionId = null)
    {
        lock (_statusLock)
        {
            _state = state;
            _message = message;
            _connectionId = connectionId;
            _connectedSinceUtc = state == "Connected" ? DateTime.UtcNow : null;
            _lastStateChangeUtc = DateTime.UtcNow;
        }
        DebugHelper.Print("Cloud Bridge: {0} - {1}", state, message);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var baseUrl = (_configuration["CloudServices:BaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
        var apiKey = _configuration["CloudServices:ApiKey"] ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
        {
            // Returning here ends ExecuteAsync, so the bridge stays Disabled until the host
            // restarts.
            SetState("Disabled", "CloudServices:BaseUrl or CloudServices:ApiKey not configured.");
            return;
        }

        var hubUrl = baseUrl + "/hubs/outlet";
        lock (_statusLock)
        {
            _hubUrl = hubUrl;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Each attempt builds a fresh connection, because the previous one is disposed before
            // the retry wait.
            var connection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options => options.Headers["X-Api-Key"] = apiKey)
                .Build();

            // RunContinuationsAsynchronously keeps the awaiting loop from resuming inline inside
            // SignalR's Closed callback.
            var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.Closed += ex =>
            {
                closed.TrySetResult(ex);
                return Task.CompletedTask;
            };
            // The handler is registered before StartAsync, so a pulse request sent right after the
            // connection opens already has a handler.
            connection.On("RequestPulse", () => RunPulseAsync(stoppingToken));

            try
            {
                SetState("Connecting", $"Connecting to {hubUrl}.");
                await connection.StartAsync(stoppingToken);
                SetState("Connected", "Connected to the cloud hub.", connection.ConnectionId);

                // WaitAsync throws OperationCanceledException when the host stops, which the
                // cancellation catch below turns into a clean exit; a null exception means the
                // server closed the connection normally.
                var closedWith = await closed.Task.WaitAsync(stoppingToken);
                SetState("Disconnected", "Connection closed: " + (closedWith?.Message ?? "by the cloud."));
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetState("Stopped401", "The cloud refused the API key (HTTP 401). Cloud Bridge stopped.");
                await connection.DisposeAsync();
                return;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                SetState("Suspended403", "The cloud suspended this outlet's API key (HTTP 403). Cloud Bridge stopped.");
                await connection.DisposeAsync();
                return;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                await connection.DisposeAsync();
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cloud Bridge connection to {HubUrl} failed.", hubUrl);
                SetState("Disconnected", "Connection failed: " + ex.Message);
            }

            await connection.DisposeAsync();

            try
            {
                await Task.Delay(RetryDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Reached only when the host stops; the 401 and 403 paths return early, so their states
        // stay visible instead of being overwritten with Stopped.
        SetState("Stopped", "Cloud Bridge stopped with the service.");
    }

    /// <summary>
    /// Every exception is caught, so a failed pulse is recorded as "Failed: message" rather than
    /// escaping into the SignalR callback; a success is recorded as "OK: " followed by the pulse
    /// id.
    /// </summary>
    private async Task RunPulseAsync(CancellationToken stoppingToken)
    {
        lock (_statusLock)
        {
            _pulseRequests++;
        }

        string outcome;
        try
        {
            var result = await _pulseBuilder.BuildAndUploadPulseAsync(stoppingToken);
            outcome = result.Success ? $"OK: {result.PulseId}" : $"Failed: {result.Message}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pulse requested by the cloud failed.");
            outcome = "Failed: " + ex.Message;
        }

        lock (_statusLock)
        {
            // The time is taken after the build finishes, so it marks completion rather than the
            // moment of the request.
            _lastPulseUtc = DateTime.UtcNow;
            _lastPulseResult = outcome;
        }
        DebugHelper.Print("Cloud Bridge: pulse requested by the cloud - {0}", outcome);
    }
}
