/*
 * Keeps the outlet's licence state in local settings and refreshes it from the cloud API through
 * the shared API client. GetLicenceStatus answers only from the cached settings. When that status
 * is stale or not active, it starts a refresh without awaiting it, and the refresh rewrites those
 * settings. CheckLicenceAsync awaits the same refresh when the cached answer is not OK and then
 * reads the settings again. ActivateLicenceAsync sends a supplied code and, on success, stores the
 * returned customer, restaurant and outlet identifiers with the new status.
 */
using System.Globalization;
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;

namespace Jasmine.Outlet.Core.Services;

/// <summary>
/// Coordinates local activation cache validation and delegates Cloud ERP network operations
/// to the local JasmineLocalApiClient.
/// </summary>
public class OutletLicenceManager
{
    private readonly JasmineLocalApiClient _apiClient;
    private readonly IOutletClientSettings _settings;
    private readonly Func<bool> _hasNetworkConnectivity;

    public OutletLicenceManager(
        JasmineLocalApiClient apiClient,
        IOutletClientSettings settings,
        Func<bool>? hasNetworkConnectivity = null)
    {
        _apiClient = apiClient;
        _settings = settings;
        // Without a connectivity probe, the refresh always assumes a network and attempts the
        // remote check.
        _hasNetworkConnectivity = hasNetworkConnectivity ?? (() => true);
    }

    /// <summary>
    /// Checks the local device settings for licence status (OK, Invalid).
    /// Synchronously returns the cached legal status from the local device settings.
    /// If the status was checked more than 60 minutes ago, triggers a background refresh from the Cloud API.
    /// </summary>
    public (string LegalStatus, string LegalStatusDesc) GetLicenceStatus()
    {
        var code = _settings.LicenceCode;
        var status = _settings.LicenceStatus;
        var desc = _settings.LicenceMessage;
        var lastChecked = _settings.LegalStatusLastChecked;

        // Return status directly from local cached settings - no network access here
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code, "NA", StringComparison.OrdinalIgnoreCase))
        {
            return ("Invalid", "\nLicence Status\n\nLicence was not found!\nPlease Contact Account Manager");
        }

        if (string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
        {
            // An empty or unparsable timestamp counts as 1000 minutes, so it always triggers a
            // refresh. The answer is OK either way, because the refresh result only shows on a
            // later call.
            if (GetElapsedMinutes(lastChecked) > 60)
            {
                DebugHelper.Print("OutletLicenceManager.GetLicenceStatus -> Elapsed > 60 min; triggering Cloud API licence check in background.");
                // The task is discarded and never awaited. Its errors are swallowed inside the
                // refresh, so the caller is never affected.
                _ = Task.Run(() => RefreshLicenceStatusInBackgroundAsync(lastChecked));
            }
            return ("OK", "Everything is OK");
        }
        else
        {
            DebugHelper.Print($"OutletLicenceManager.GetLicenceStatus -> Non-active status '{status}'; triggering Cloud API licence check in background.");
            // A non-active status triggers a refresh on every call, with no time limit, so a
            // recovered licence is picked up on a later call.
            _ = Task.Run(() => RefreshLicenceStatusInBackgroundAsync(lastChecked));
            return ("Invalid", $"\nLicence Status\n\n{status}\n{desc}\n{code}");
        }
    }

    /// <summary>
    /// Returns the cached licence status from the local settings.
    /// If not OK, refreshes it from the Cloud API and then re-reads the settings.
    /// </summary>
    public async Task<(string LegalStatus, string LegalStatusDesc)> CheckLicenceAsync()
    {
        var (status, desc) = GetLicenceStatus();
        if (string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
            return (status, desc);

        var code = _settings.LicenceCode;
        if (!string.IsNullOrWhiteSpace(code) && !string.Equals(code, "NA", StringComparison.OrdinalIgnoreCase))
        {
            // Awaiting here lets the re-read reflect the refreshed settings when the remote check
            // succeeded.
            await RefreshLicenceStatusInBackgroundAsync(_settings.LegalStatusLastChecked);
            return GetLicenceStatus();
        }

        return (status, desc);
    }

    /// <summary>
    /// Activates a new licence key and updates device settings with restaurant/outlet/customer details.
    /// </summary>
    public async Task<(string Status, string Message)> ActivateLicenceAsync(string suppliedLicenceCode, string? serverUrlOverride = null)
    {
        if (!string.IsNullOrWhiteSpace(serverUrlOverride))
        {
            // The override is saved before the client is configured, so the activation request
            // goes to the new server.
            _settings.ServerUrl = serverUrlOverride.Trim();
        }

        _settings.ConfigureApiClient(_apiClient);

        var (status, message, activation) = await _apiClient.ActivateLicenceAsync(
            suppliedLicenceCode,
            _settings.DeviceToken,
            _settings.DeviceInfoString);

        if (string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase) && activation != null)
        {
            _settings.IsFirstRun = false;
            _settings.IsOnboardingV2Completed = true;
            _settings.CustomerId = activation.Customer_ID;
            _settings.RestaurantId = activation.Restaurant_ID;
            _settings.OutletId = activation.Outlet_ID;
            _settings.RestaurantNamePL = activation.Restaurant_Name_PL;
            _settings.OutletNamePL = activation.Outlet_Name_PL;
            _settings.LicenceCode = suppliedLicenceCode.Trim();
            // A blank subscription status becomes "Active", which GetLicenceStatus treats as OK.
            _settings.LicenceStatus = string.IsNullOrWhiteSpace(activation.Subscription_Status) ? "Active" : activation.Subscription_Status;
            _settings.LicenceMessage = string.IsNullOrWhiteSpace(activation.Subscription_Message) ? "Everything is OK" : activation.Subscription_Message;
            // This format must match the one parsed by GetElapsedMinutes and GetElapsedDays, or
            // those helpers fall back to 1000 and treat the check as stale.
            _settings.LegalStatusLastChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);

            DebugHelper.Print($"OutletLicenceManager.ActivateLicenceAsync -> Saved Customer_ID={_settings.CustomerId}, Restaurant_ID={_settings.RestaurantId}, Outlet_ID={_settings.OutletId}, Status={_settings.LicenceStatus}");

            // The client is configured again so later requests carry the newly saved identifiers.
            _settings.ConfigureApiClient(_apiClient);
            return ("OK", _settings.LicenceMessage);
        }

        // On failure, no licence settings change, though a supplied server URL stays saved.
        return (status, message);
    }

    private async Task RefreshLicenceStatusInBackgroundAsync(string lastChecked)
    {
        // Any exception is swallowed, so the background call cannot fault and the settings keep
        // their previous values.
        try
        {
            if (_hasNetworkConnectivity())
            {
                _settings.ConfigureApiClient(_apiClient);
                var (remoteStatus, remoteDesc) = await _apiClient.CheckLicenceStatusAsync(_settings.LicenceCode, _settings.DeviceToken);
                
                // An "Error" reply leaves the status and timestamp untouched, so the next status
                // read tries again. A remote "OK" is stored as "Active".
                if (!string.Equals(remoteStatus, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    _settings.LicenceStatus = string.Equals(remoteStatus, "OK", StringComparison.OrdinalIgnoreCase) ? "Active" : remoteStatus;
                    _settings.LicenceMessage = remoteDesc;
                    _settings.LegalStatusLastChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture);

                    DebugHelper.Print($"OutletLicenceManager.RefreshLicenceStatusInBackgroundAsync -> Updated LicenceStatus='{_settings.LicenceStatus}', Desc='{remoteDesc}'");
                    return;
                }
            }
            else
            {
                // While offline, the cached status survives for 2 days since the last successful
                // check. After that it becomes Invalid, and the timestamp is not updated. An
                // unparsable timestamp counts as 1000 days, so it fails at once.
                if (GetElapsedDays(lastChecked) > 2)
                {
                    _settings.LicenceStatus = "Invalid";
                    _settings.LicenceMessage = "We could not check your licence status\nPlease connect the device to internet";
                }
            }
        }
        catch
        {
        }
    }

    private static double GetElapsedMinutes(string lastCheckedStr)
    {
        if (DateTime.TryParseExact(lastCheckedStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastChecked))
        {
            return (DateTime.Now - lastChecked).TotalMinutes;
        }
        // Unknown or malformed timestamps return a large value, so callers treat them as stale
        // rather than fresh.
        return 1000;
    }

    private static double GetElapsedDays(string lastCheckedStr)
    {
        if (DateTime.TryParseExact(lastCheckedStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastChecked))
        {
            return (DateTime.Now - lastChecked).TotalDays;
        }
        return 1000;
    }
}
