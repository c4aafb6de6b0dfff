/*
 * Holds one KDS screen's settings as in-memory properties with defaults and hands the connection
 * values to a JasmineLocalApiClient. Nothing persists, so every run starts as a first run with
 * empty credentials.
 */
using System.Runtime.InteropServices;
using Jasmine.Outlet.Core.Services;

namespace OutletExample;

/// <summary>
/// The app's own settings store, kept in memory: what a KDS screen would persist between runs.
/// </summary>
public class InMemoryOutletSettings : IKdsClientSettings
{
    public bool IsFirstRun { get; set; } = true;
    public bool IsOnboardingV2Completed { get; set; }
    public string ServerUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string MasterPassword { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    /// <summary>
    /// Compared case-insensitively, so "AR" also counts as Arabic.
    /// </summary>
    public bool IsArabic => string.Equals(Language, "ar", StringComparison.OrdinalIgnoreCase);

    public long CustomerId { get; set; }
    public long RestaurantId { get; set; }
    public long OutletId { get; set; }

    public string RestaurantNamePL { get; set; } = string.Empty;
    public string OutletNamePL { get; set; } = string.Empty;

    public string LicenceCode { get; set; } = string.Empty;
    public string LicenceStatus { get; set; } = string.Empty;
    public string LicenceMessage { get; set; } = string.Empty;
    public string LegalStatusLastChecked { get; set; } = string.Empty;
    /// <summary>
    /// A new 32-hex-digit GUID with no hyphens is generated for each instance, so each run presents
    /// a different device token.
    /// </summary>
    public string DeviceToken { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceInfoString => $"{Environment.MachineName}; {RuntimeInformation.OSDescription}";

    public long StationId { get; set; }
    public string StationNamePL { get; set; } = string.Empty;
    public string? StationNameSL { get; set; }
    public bool AutoRefresh { get; set; } = true;
    public int RefreshTimeSeconds { get; set; } = 15;
    public int ConsiderLateMinutes { get; set; } = 20;
    public bool ShowDualLanguageItems { get; set; }
    public int FontScaleDelta { get; set; }
    public int KdsGridColumns { get; set; } = 4;
    public int KdsGridRows { get; set; } = 1;
    public string AlertToneFile { get; set; } = string.Empty;
    public string TabletSidebarWidthMode { get; set; } = "Normal";

    /// <summary>
    /// Falls back to the primary name when the language is not Arabic or the secondary name is
    /// blank.
    /// </summary>
    public string GetActiveStationDisplayName()
        => IsArabic && !string.IsNullOrWhiteSpace(StationNameSL) ? StationNameSL : StationNamePL;

    /// <summary>
    /// Copies the values only at call time, so later settings changes reach the client only if this
    /// is called again.
    /// </summary>
    public void ConfigureApiClient(JasmineLocalApiClient client)
    {
        client.ServerUrl = ServerUrl;
        client.ApiKey = ApiKey;
        client.LicenceCode = LicenceCode;
        client.DeviceToken = DeviceToken;
    }
}
