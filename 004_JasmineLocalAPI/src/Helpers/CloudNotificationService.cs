/*
 * Sends notification events to the cloud notification registry as form posts without making the
 * caller wait. GetCredentials reads the license code and device token from the current user's
 * registry on Windows and falls back to AppConfig for any value still blank. It caches the pair in
 * static fields. SendNotificationAsync runs on the thread pool: it gets the credentials, builds a
 * POST with a fresh notification ID and an optional API key header, and logs the outcome. Every
 * exception is caught and logged, so callers never see a failure and cannot await completion.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Helper service to send real-time, fire-and-forget push notification events
    /// from the local station directly to the Jasmine Cloud API registry.
    /// </summary>
    public static class CloudNotificationService
    {
        /// <summary>
        /// One client is shared by every send. A call that stalls past 10 seconds is cancelled, and
        /// the catch in SendNotificationAsync logs it.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static string? _cachedLicenseCode;
        private static string? _cachedDeviceToken;

        private static (string licenseCode, string token) GetCredentials()
        {
            // The cache is used only when both values are non-blank. If either is still empty
            // after the fallback, every call repeats the registry and config lookups.
            if (!string.IsNullOrWhiteSpace(_cachedLicenseCode) && !string.IsNullOrWhiteSpace(_cachedDeviceToken))
            {
                return (_cachedLicenseCode!, _cachedDeviceToken!);
            }

            string licenseCode = string.Empty;
            string deviceToken = string.Empty;

            // On other platforms the registry is skipped and both values come from config.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (var lKey = Registry.CurrentUser.OpenSubKey("Software\\Prirotor Solutions\\Jasmine RMS\\Enterprise Edition\\License"))
                    {
                        if (lKey != null)
                        {
                            licenseCode = lKey.GetValue("License_Code_ePOS")?.ToString() ?? string.Empty;
                            deviceToken = lKey.GetValue("Device_Token")?.ToString() ?? string.Empty;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Print($"CloudNotificationService: Failed to read registry credentials: {ex.Message}");
                }
            }

            // Fallback to config files
            if (string.IsNullOrWhiteSpace(licenseCode))
            {
                // Each value falls back on its own, so a registry license code can pair with a
                // config device token.
                licenseCode = AppConfig.Get("License_Code");
            }
            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                deviceToken = AppConfig.Get("Device_Token");
            }

            _cachedLicenseCode = licenseCode;
            _cachedDeviceToken = deviceToken;

            return (licenseCode, deviceToken);
        }

        /// <summary>
        /// Sends a notification to the central cloud database asynchronously in a background task.
        /// Uses application/x-www-form-urlencoded encoding.
        /// Does not block or wait for the HTTP response.
        /// </summary>
        public static void SendNotificationAsync(string message, string notificationKind = "Order Cancellation")
        {
            // The task is not returned or awaited, so this method returns at once and ordering
            // between notifications is not guaranteed.
            Task.Run(async () =>
            {
                try
                {
                    var (licenseCode, deviceToken) = GetCredentials();
                    var baseUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/";
                    
                    var url = baseUrl + "Notifications/RegisterNotification";
                    // "N" gives 32 hex digits with no hyphens. The ID is new on each call, so
                    // sending the same message twice registers two notifications.
                    var notificationId = Guid.NewGuid().ToString("N");

                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");

                    // Inject API Key if configured
                    var apiKey = AppConfig.CloudServicesApiKey;
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                    }

                    var form = new Dictionary<string, string>
                    {
                        { "Licence_Code", licenseCode },
                        { "Device_Token", deviceToken },
                        { "Notification_ID", notificationId },
                        { "Notification_Kind", notificationKind },
                        { "Notification_Message", message }
                    };

                    request.Content = new FormUrlEncodedContent(form);

                    DebugHelper.Print($"CloudNotificationService: Dispatching '{notificationKind}' to {url} (ID: {notificationId})...");
                    using var response = await _httpClient.SendAsync(request);
                    
                    // A non-success status is only logged. Nothing is retried and nothing reaches
                    // the caller.
                    if (response.IsSuccessStatusCode)
                    {
                        DebugHelper.Print($"CloudNotificationService: Notification {notificationId} dispatched successfully.");
                    }
                    else
                    {
                        DebugHelper.Print($"CloudNotificationService: Cloud returned HTTP {response.StatusCode} for notification {notificationId}.");
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Print($"CloudNotificationService: Error dispatching notification: {ex.Message}");
                }
            });
        }
    }
}
