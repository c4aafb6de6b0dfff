/*
 * Holds the JSON results of an app version check and of a download-link lookup, with computed
 * flags that classify Code by case-insensitive comparison against fixed strings.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Outlet.Core.DTOs;

public class AppVersionCheckResultDto
{
    [JsonPropertyName("Code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("Description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Returns true only when the backend reports that the version is up-to-date.
    /// </summary>
    [JsonIgnore]
    public bool IsUpToDate => string.Equals(Code, "OK", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsOptionalUpgrade => string.Equals(Code, "Optional", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The whole phrase, spaces included, must match; only letter case is ignored.
    /// </summary>
    [JsonIgnore]
    public bool IsMandatoryUpgrade => string.Equals(Code, "Need to Upgrade", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Code that matches none of the strings, including an empty one, leaves this and every other
    /// flag false.
    /// </summary>
    [JsonIgnore]
    public bool HasUpgradeAvailable => IsOptionalUpgrade || IsMandatoryUpgrade;

    [JsonIgnore]
    public bool IsInvalidOrNotFound => string.Equals(Code, "Invalid", StringComparison.OrdinalIgnoreCase);
}

public class AppDownloadUrlResultDto
{
    [JsonPropertyName("URL")]
    public string URL { get; set; } = string.Empty;
}
