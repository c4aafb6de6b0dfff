/*
 * Periodically asks the cloud licensing service whether a newer build of this application exists
 * and, if so, downloads its installer into a folder for that version. ExecuteAsync waits 30
 * seconds, runs one check, then repeats at a configured interval in hours. Each check in
 * CheckOnceAsync first consults the cloud bridge state, then calls the version endpoint and the
 * download-URL endpoint, then streams the file. Results are written through SetStatus under a lock
 * and read by GetStatusSnapshot for /status. Mandatory updates are launched silently only under
 * the Windows Service host, while optional ones are only staged.
 */
using JasmineLocalAPI.Helpers;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JasmineLocalAPI.Services;

public sealed class LocalApiUpdateService : BackgroundService
{
    /// <summary>
    /// Sent URL-escaped as App_ID to both cloud endpoints, so the space travels as %20.
    /// </summary>
    private const string AppId = "Local API";
    private readonly ILogger<LocalApiUpdateService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly OutletHubClientService _outletHubClient;
    /// <summary>
    /// Guards all six status fields, so a snapshot never mixes values from two different SetStatus
    /// calls.
    /// </summary>
    private readonly object _statusLock = new();
    private string _status = "Idle";
    private string _message = "Version check has not run yet.";
    private string? _availableVersion;
    private bool _forceUpdate;
    private string? _downloadedFile;
    /// <summary>
    /// Set by every SetStatus call, so it marks the last status change rather than only finished
    /// checks.
    /// </summary>
    private DateTime? _lastCheckedUtc;

    public LocalApiUpdateService(
        ILogger<LocalApiUpdateService> logger,
        IHttpClientFactory httpClientFactory,
        OutletHubClientService outletHubClient)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _outletHubClient = outletHubClient;
    }

    /// <summary>
    /// Builds a new anonymous object under the lock. LastCheckedUtc is round-trip ISO 8601 text, or
    /// null before the first status change.
    /// </summary>
    public object GetStatusSnapshot()
    {
        lock (_statusLock)
        {
            return new
            {
                Status = _status,
                Message = _message,
                AvailableVersion = _availableVersion,
                ForceUpdate = _forceUpdate,
                DownloadedFile = _downloadedFile,
                LastCheckedUtc = _lastCheckedUtc?.ToString("o")
            };
        }
    }

    /// <summary>
    /// Replaces every field at once. Optional arguments that are left out reset the version, force
    /// flag and file, so a later "Paused" or "Error" status clears a previously staged download
    /// path.
    /// </summary>
    private void SetStatus(string status, string message, string? availableVersion = null, bool forceUpdate = false, string? downloadedFile = null)
    {
        lock (_statusLock)
        {
            _status = status;
            _message = message;
            _availableVersion = availableVersion;
            _forceUpdate = forceUpdate;
            _downloadedFile = downloadedFile;
            _lastCheckedUtc = DateTime.UtcNow;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the host and cloud bridge a moment to settle after startup.
        try
        {
            // A cancellation during this delay ends the service without running any check.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var hours = StaticConfig.Configuration?.GetValue<int?>("Updates:CheckIntervalHours") ?? 6;
        // A missing, null, zero or negative interval falls back to 6, so 0 becomes 6 while 24
        // stays 24. The value is read once, so a change needs a restart.
        if (hours < 1) hours = 6;

        // Run an immediate check after the warm-up delay, then follow the configured interval.
        await CheckOnceAsync(stoppingToken);

        // Ticks are counted from when the timer is created, not from when a check ends. If a check
        // outlasts the interval, the next wait returns at once and missed ticks do not pile up.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(hours));
        // Cancelling stoppingToken while waiting makes WaitForNextTickAsync throw
        // OperationCanceledException, which ends ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested && await timer.WaitForNextTickAsync(stoppingToken))
        {
            await CheckOnceAsync(stoppingToken);
        }
    }

    private async Task CheckOnceAsync(CancellationToken stoppingToken)
    {
        // Cloud bridge can pause itself on auth failure; respect that.
        var bridgeState = _outletHubClient.GetBridgeState();
        // Only these two exact strings pause the check. Any other value, null included, lets it go
        // ahead.
        if (string.Equals(bridgeState, "Stopped401", StringComparison.Ordinal) ||
            string.Equals(bridgeState, "Suspended403", StringComparison.Ordinal))
        {
            SetStatus("Paused", $"Update check paused while Cloud Bridge is {bridgeState}.");
            return;
        }

        // Trailing slashes are removed so the endpoint paths below join with a single slash; a
        // base ending in "/api/" becomes "/api".
        var baseUrl = AppConfig.CloudServicesBaseUrl.Trim().TrimEnd('/');
        var apiKey = AppConfig.CloudServicesApiKey;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
        {
            SetStatus("Disabled", "CloudServices:BaseUrl or CloudServices:ApiKey not configured.");
            return;
        }

        var localVersion = (typeof(Program).Assembly.GetName().Version?.ToString(3)) ?? "5.0.0";

        try
        {
            // The 30-second timeout covers each SendAsync. GetStreamAsync below returns once
            // headers arrive, so copying the installer body is not bound by it.
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(30);

            var checkUrl = $"{baseUrl}/Licencing/CheckApplicationVersion?App_ID={Uri.EscapeDataString(AppId)}&Local_Version={Uri.EscapeDataString(localVersion)}";
            using var checkReq = new HttpRequestMessage(HttpMethod.Get, checkUrl);
            checkReq.Headers.Add("X-Api-Key", apiKey);

            using var checkRes = await client.SendAsync(checkReq, stoppingToken);
            if (!checkRes.IsSuccessStatusCode)
            {
                SetStatus("Error", $"Version check returned HTTP {(int)checkRes.StatusCode}.");
                return;
            }

            var body = await checkRes.Content.ReadAsStringAsync(stoppingToken);
            using var checkDoc = JsonDocument.Parse(body);
            var root = checkDoc.RootElement;

            // A missing property or JSON null becomes an empty string, so an absent Code ends in
            // the "Unexpected" error below.
            var code = root.TryGetProperty("Code", out var codeEl) ? (codeEl.GetString() ?? "") : "";
            var description = root.TryGetProperty("Description", out var descEl) ? (descEl.GetString() ?? "") : "";

            if (string.Equals(code, "OK", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("UpToDate", $"Running latest version ({localVersion}).");
                return;
            }

            if (string.Equals(code, "Invalid", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Error", "Application ID 'Local API' is not registered in cloud AppVersions.");
                return;
            }

            // The comparisons ignore case. Only "Need to Upgrade" makes the update mandatory, and
            // "Optional" only stages it.
            var isForced = string.Equals(code, "Need to Upgrade", StringComparison.OrdinalIgnoreCase);
            var isOptional = string.Equals(code, "Optional", StringComparison.OrdinalIgnoreCase);

            if (!isForced && !isOptional)
            {
                SetStatus("Error", $"Unexpected version check response: {code}");
                return;
            }

            // If the description holds no version number, "new" names both the folder and the
            // fallback file, so every such update uses Updates\new.
            var availableVersion = ExtractVersion(description) ?? "new";
            // The version and forced flag are recorded from here on, so the HTTP and URL errors
            // below keep them in the status.
            SetStatus("Downloading", $"Downloading {(isForced ? "mandatory" : "optional")} update {availableVersion}...",
                availableVersion, isForced, null);

            // Ask cloud for the setup.exe download URL.
            var dlMetaUrl = $"{baseUrl}/Licencing/GetApplicationDownloadURL?App_ID={Uri.EscapeDataString(AppId)}";
            using var dlMetaReq = new HttpRequestMessage(HttpMethod.Get, dlMetaUrl);
            dlMetaReq.Headers.Add("X-Api-Key", apiKey);

            using var dlMetaRes = await client.SendAsync(dlMetaReq, stoppingToken);
            if (!dlMetaRes.IsSuccessStatusCode)
            {
                SetStatus("Error", $"Failed to get download URL (HTTP {(int)dlMetaRes.StatusCode}).", availableVersion, isForced);
                return;
            }

            var dlBody = await dlMetaRes.Content.ReadAsStringAsync(stoppingToken);
            using var dlMetaDoc = JsonDocument.Parse(dlBody);
            var downloadUrl = dlMetaDoc.RootElement.TryGetProperty("URL", out var urlEl) ? (urlEl.GetString() ?? "") : "";
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                SetStatus("Error", "Cloud returned an empty download URL.", availableVersion, isForced);
                return;
            }

            // The installer is launched as it is, so it is taken only from the cloud that answered
            // the version check (same scheme, host and port as CloudServices:BaseUrl).
            if (Uri.Compare(new Uri(downloadUrl), new Uri(baseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                // A download URL that differs from the base only in port is rejected here, while
                // path and query are not compared. A relative or malformed URL makes the Uri
                // constructor throw, and the general catch records that as an error.
                SetStatus("Error", "Cloud returned a download URL outside the cloud host.", availableVersion, isForced);
                return;
            }

            // One folder per version, so an installer of an earlier version with the same file
            // name is never taken for this one.
            var updatesDir = Path.Combine(AppContext.BaseDirectory, "Updates", availableVersion);
            Directory.CreateDirectory(updatesDir);

            // LocalPath excludes the query string, so the name is the last path segment. A name
            // that does not end in .exe is replaced, so a segment "download" for version 5.2.1
            // becomes JasmineLocalAPI_Setup_5.2.1.exe.
            var setupFileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(setupFileName) || !setupFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                setupFileName = $"JasmineLocalAPI_Setup_{availableVersion}.exe";
            }

            var targetPath = Path.Combine(updatesDir, setupFileName);

            // Reuse this version's file if already downloaded
            if (!File.Exists(targetPath) || new FileInfo(targetPath).Length == 0)
            {
                // The file is written to a .tmp path and moved only after the copy finishes, so an
                // interrupted download never leaves a partial file at targetPath. A zero-length
                // file counts as missing and is fetched again.
                var tempPath = targetPath + ".tmp";
                using (var dlStream = await client.GetStreamAsync(downloadUrl, stoppingToken))
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await dlStream.CopyToAsync(fs, stoppingToken);
                }
                // Overwrite replaces a zero-length file left at targetPath.
                File.Move(tempPath, targetPath, overwrite: true);
                _logger.LogInformation("Downloaded JasmineLocalAPI update {Version} to {Path}", availableVersion, targetPath);
                DebugHelper.Print("Downloaded JasmineLocalAPI update {0} to {1}", availableVersion, targetPath);
            }

            if (isForced)
            {
                if (!WindowsServiceHelpers.IsWindowsService())
                {
                    // Outside the Windows Service host (e.g. dev run), don't launch
                    // the installer. Just record readiness.
                    SetStatus("ReadyToInstall", $"Mandatory update {availableVersion} downloaded (auto-install skipped outside Windows Service).",
                        availableVersion, forceUpdate: true, downloadedFile: targetPath);
                    return;
                }

                SetStatus("Installing", $"Mandatory update {availableVersion} downloaded. Launching silent installer...",
                    availableVersion, forceUpdate: true, downloadedFile: targetPath);

                _logger.LogWarning("Launching silent installer for mandatory update {Version}: {Path}", availableVersion, targetPath);
                DebugHelper.Print("Launching silent installer for mandatory update {0}: {1}", availableVersion, targetPath);

                // The method does not wait for the installer or read its exit code. If starting
                // the process throws, the general catch replaces "Installing" with an error
                // status.
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return;
            }

            // Optional update: just stage it for the admin to trigger later.
            SetStatus("ReadyToInstall", $"Optional update {availableVersion} is downloaded and ready in Updates\\{availableVersion}.",
                availableVersion, forceUpdate: false, downloadedFile: targetPath);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // clean shutdown
        }
        catch (Exception ex)
        {
            // A timeout shows up as a cancellation while stoppingToken is not cancelled, so it
            // lands here and is recorded as an error instead of being treated as shutdown.
            _logger.LogWarning(ex, "LocalApiUpdateService check failed.");
            // No version or file is passed, so an error here clears any previously staged download
            // from the status.
            SetStatus("Error", "Update check failed: " + ex.Message);
        }
    }

    private static string? ExtractVersion(string description)
    {
        // Takes the first dotted number of two to four parts that stands as a whole word. "Version
        // 5.2.1 is available" gives "5.2.1", and "Release 7 ready" gives null.
        var m = Regex.Match(description ?? "", @"\b(\d+\.\d+(?:\.\d+){0,2})\b");
        return m.Success ? m.Groups[1].Value : null;
    }
}
