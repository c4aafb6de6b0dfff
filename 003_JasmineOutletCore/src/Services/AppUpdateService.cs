/*
 * Asks the update server, through the local API client, whether a newer build of an application
 * exists, condenses the reply into an AppUpdateCheckResult, and supplies the steps a UI needs to
 * act on it. The expected order is CheckForUpdateAsync, then DownloadInstallerAsync into a folder
 * if IsDirectInstaller holds and the user agrees, then LaunchInstaller on the returned path. The
 * static helpers strip the query string from a URL to judge it by its extension and to pick a
 * local file name. FormatBytes turns byte counts into readable sizes for progress text. Apart from
 * the injected clients, the service keeps no state between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jasmine.Outlet.Core.Helpers;

namespace Jasmine.Outlet.Core.Services
{
    /// <summary>
    /// Result of a version-check flow. Carries enough context for a UI
    /// layer to show a prompt and drive the download silently if the user agrees.
    /// </summary>
    public class AppUpdateCheckResult
    {
        /// <summary>Status code returned by the server.</summary>
        public string Code { get; set; } = string.Empty;
        /// <summary>Version number taken from the server description, or empty if none was found.</summary>
        public string ServerVersion { get; set; } = string.Empty;
        /// <summary>
        /// The server's free-text description, copied whenever a response arrives; ServerVersion is
        /// parsed out of it.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        /// <summary>Installer URL returned by the server, or the fallback web page if none was available.</summary>
        public string? DownloadUrl { get; set; }
        /// <summary>
        /// Set only for Failed, ServerUnreachable and RecordNotFound outcomes; it stays null when
        /// the app is up to date or an update is available.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Holds the enum's default value until CheckForUpdateAsync assigns one, and every flag
        /// below is derived from it.
        /// </summary>
        public AppUpdateStatus Status { get; set; }
        /// <summary>
        /// Optional and mandatory updates both count, so a UI can test HasUpdate first and
        /// IsMandatory second.
        /// </summary>
        public bool HasUpdate => Status == AppUpdateStatus.OptionalUpdateAvailable
                              || Status == AppUpdateStatus.MandatoryUpdateAvailable;
        public bool IsMandatory => Status == AppUpdateStatus.MandatoryUpdateAvailable;
        public bool IsUpToDate => Status == AppUpdateStatus.UpToDate;
        public bool IsRecordNotFound => Status == AppUpdateStatus.RecordNotFound;
        public bool IsServerUnreachable => Status == AppUpdateStatus.ServerUnreachable;
        /// <summary>True when the server-provided URL ends in a recognisable installer/package extension.</summary>
        public bool IsDirectInstaller => !string.IsNullOrWhiteSpace(DownloadUrl) && AppUpdateService.IsInstallerUrl(DownloadUrl);
    }

    /// <summary>
    /// Checks the cloud server for application updates and downloads the new installer.
    /// </summary>
    public class AppUpdateService
    {
        /// <summary>
        /// Fallback URL used when the server is reachable and reports an update,
        /// but no direct-installer URL is available.
        /// </summary>
        public const string DefaultFallbackWebUrl = "https://www.DalnoVik.com/Downloads.aspx";

        /// <summary>
        /// Used only for the version check and the download-URL lookup; installer bytes are fetched
        /// through _httpClient.
        /// </summary>
        private readonly JasmineLocalApiClient _apiClient;
        private readonly HttpClient _httpClient;

        public AppUpdateService(JasmineLocalApiClient apiClient, HttpClient? httpClient = null)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // Without an injected client, a new one with a ten-minute timeout is created and used
            // for every download by this instance.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        public async Task<AppUpdateCheckResult> CheckForUpdateAsync(string appId, string localVersion)
        {
            var result = new AppUpdateCheckResult();

            // Both inputs are required, and a missing one returns Failed without contacting the
            // server.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(localVersion))
            {
                result.Status = AppUpdateStatus.Failed;
                result.ErrorMessage = "App_ID and localVersion must be provided.";
                return result;
            }

            Jasmine.Outlet.Core.DTOs.AppVersionCheckResultDto? resp;
            try
            {
                // Any exception from the call becomes ServerUnreachable instead of propagating to
                // the caller.
                resp = await _apiClient.CheckApplicationVersionAsync(appId, localVersion);
            }
            catch (Exception ex)
            {
                result.Status = AppUpdateStatus.ServerUnreachable;
                result.ErrorMessage = $"Could not contact update server: {ex.Message}";
                return result;
            }

            if (resp == null)
            {
                result.Status = AppUpdateStatus.ServerUnreachable;
                result.ErrorMessage = "No response from update server.";
                return result;
            }

            // These are copied before branching, so the RecordNotFound, upgrade and Failed
            // outcomes below all carry the server's text.
            result.Code = resp.Code ?? string.Empty;
            result.Description = resp.Description ?? string.Empty;

            // The order of checks matters: not-found is tested before up-to-date and upgrade, and
            // a response matching none of them falls through to Failed at the end.
            if (resp.IsInvalidOrNotFound)
            {
                result.Status = AppUpdateStatus.RecordNotFound;
                // The server's description is preferred, and a generic message naming the appId is
                // used only when that description is blank.
                result.ErrorMessage = string.IsNullOrWhiteSpace(resp.Description)
                    ? $"Application ID '{appId}' is not registered in the cloud database."
                    : resp.Description;
                return result;
            }

            if (resp.IsUpToDate)
            {
                result.Status = AppUpdateStatus.UpToDate;
                return result;
            }

            if (resp.HasUpgradeAvailable)
            {
                result.Status = resp.IsMandatoryUpgrade
                    ? AppUpdateStatus.MandatoryUpdateAvailable
                    : AppUpdateStatus.OptionalUpdateAvailable;
                // For example, the description "Release 2.4.1 is ready" gives ServerVersion
                // "2.4.1", and no match leaves it empty.
                result.ServerVersion = ExtractVersionFromDescription(resp.Description);

                try
                {
                    // A failed lookup does not change the status: an exception or a blank URL
                    // falls back to DefaultFallbackWebUrl, so an update result still carries a
                    // DownloadUrl.
                    var url = await _apiClient.GetApplicationDownloadUrlAsync(appId);
                    result.DownloadUrl = !string.IsNullOrWhiteSpace(url) ? url.Trim() : DefaultFallbackWebUrl;
                }
                catch
                {
                    result.DownloadUrl = DefaultFallbackWebUrl;
                }
                return result;
            }

            result.Status = AppUpdateStatus.Failed;
            result.ErrorMessage = $"Unexpected response code: '{resp.Code}' - {resp.Description}";
            return result;
        }

        /// <summary>
        /// Downloads a direct installer URL to the target directory. The UI layer calls this
        /// when result.IsDirectInstaller is true and the user has confirmed.
        /// </summary>
        public async Task<(bool Success, string? FilePath, string? ErrorMessage)> DownloadInstallerAsync(string downloadUrl,
                                                                                                          string targetDirectory,
                                                                                                          string defaultFileName,
                                                                                                          IProgress<(long bytesReceived, long totalBytes, int progressPercent)>? progress = null,
                                                                                                          CancellationToken cancellationToken = default)
        {
            // Validation, directory, HTTP and I/O errors are all returned in the tuple rather than
            // thrown, and cancellation surfaces the same way with the exception's message.
            try
            {
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    return (false, null, "Download URL is empty.");
                }

                Directory.CreateDirectory(targetDirectory);

                // For example, a URL ending in /files/setup.msi?v=3 yields "setup.msi", while a
                // last segment without .exe, .msi or .apk uses defaultFileName.
                string fileName = GetInstallerFileName(downloadUrl, defaultFileName);
                string targetPath = Path.Combine(targetDirectory, fileName);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in chunks instead of being buffered whole in memory.
                using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return (false, null, $"Download failed with HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                // A value of -1 marks a missing Content-Length, and the reported percentage then
                // stays 0.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                long totalBytesRead = 0;
                byte[] buffer = new byte[8192];
                long lastReportTick = 0;

                await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create truncates any existing file of the same name, and FileShare.None
                // keeps other openers out while writing.
                await using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true);

                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalBytesRead += bytesRead;

                    // Throttle progress reports to ~10/sec to keep UI responsive.
                    long now = Environment.TickCount64;
                    // A report is sent when more than 100 ms have passed since the last one, or on
                    // the final chunk when the total is known so the UI reaches 100%. Because
                    // lastReportTick starts at 0, the first chunk reports immediately.
                    if (progress != null && ((now - lastReportTick) > 100 || totalBytes > 0 && totalBytesRead == totalBytes))
                    {
                        lastReportTick = now;
                        // The math runs in long so that totalBytesRead * 100 does not overflow for
                        // large files; for example, 5,000,000 of 20,000,000 bytes gives 25.
                        int pct = totalBytes > 0 ? (int)((totalBytesRead * 100) / totalBytes) : 0;
                        progress.Report((totalBytesRead, totalBytes, pct));
                    }
                }

                // Returns the full local path, which is what LaunchInstaller takes.
                return (true, targetPath, null);
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Launches the downloaded installer through ShellExecute so it can
        /// self-elevate via UAC when appropriate.
        /// </summary>
        public bool LaunchInstaller(string installerPath)
        {
            try
            {
                // A missing file or any launch error returns false instead of throwing, and launch
                // errors are only logged.
                if (!File.Exists(installerPath))
                {
                    return false;
                }

                // UseShellExecute opens the file by its association, which lets a .msi (not itself
                // executable) start, and lets an installer's manifest request elevation.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty
                };

                // Returns as soon as the process starts; the installer's outcome is not awaited.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                DebugHelper.Print("LaunchInstaller error: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The check is by extension only, case-insensitive, after removing the query:
        /// "/app/Setup.EXE?token=1" is true and "/download?file=a.exe" is false.
        /// </summary>
        public static bool IsInstallerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            string clean = UrlWithoutQuery(url);
            return clean.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || clean.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || clean.EndsWith(".apk", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetInstallerFileName(string url, string defaultName)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return defaultName;
            }

            string clean = UrlWithoutQuery(url);
            // Either separator is accepted so local paths work too, and the idx < Length - 1 test
            // rejects a trailing separator such as "/files/".
            int idx = clean.LastIndexOfAny(new[] { '/', '\\' });
            if (idx >= 0 && idx < clean.Length - 1)
            {
                string candidate = clean.Substring(idx + 1);
                // The last segment must itself carry an installer extension, so a name like
                // "index.html" falls back to defaultName.
                if (IsInstallerUrl(candidate))
                {
                    return candidate;
                }
            }

            return defaultName;
        }

        public static string FormatBytes(long bytes)
        {
            const long KB = 1024;
            const long MB = KB * 1024;
            const long GB = MB * 1024;

            // Uses binary units with one decimal; for example, 1,572,864 bytes gives "1.5 MB",
            // while 1023 bytes stays "1023 bytes".
            if (bytes >= GB) { return $"{(double)bytes / GB:0.0} GB"; }
            if (bytes >= MB) { return $"{(double)bytes / MB:0.0} MB"; }
            if (bytes >= KB) { return $"{(double)bytes / KB:0.0} KB"; }
            return $"{bytes} bytes";
        }

        private static string UrlWithoutQuery(string url)
        {
            int idx = url.IndexOf('?');
            // Trimming also removes padding, so a URL with trailing spaces still ends in its
            // extension.
            return idx > 0 ? url.Substring(0, idx).Trim() : url.Trim();
        }

        private static string ExtractVersionFromDescription(string desc)
        {
            if (string.IsNullOrWhiteSpace(desc))
            {
                return string.Empty;
            }

            // Pull out the first "x.y", "x.y.z" or "x.y.z.w" version number in the description.
            var m = Regex.Match(desc, @"\b\d+\.\d+(\.\d+)?(\.\d+)?\b");
            // For example, "Release 3.10.2 ready" yields "3.10.2"; an empty result means no dotted
            // number was found.
            return m.Success ? m.Value : string.Empty;
        }
    }
}
