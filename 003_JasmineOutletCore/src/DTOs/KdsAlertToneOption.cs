/*
 * Describes a selectable kitchen alert tone with its file, two display names and attribution
 * fields that are fixed after initialization.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class KdsAlertToneOption
{
    public int ToneNumber { get; set; }
    public string FileName { get; set; } = "alert_tone_01.mp3";
    public string Name_PL { get; set; } = string.Empty;
    public string Name_SL { get; set; } = string.Empty;
    public string OriginalFileName { get; init; } = string.Empty;
    public string OriginalTitle { get; init; } = string.Empty;
    public string ContributorName { get; init; } = string.Empty;
    public string SourceUrl { get; init; } = string.Empty;

    /// <summary>
    /// Uses Name_SL only when isArabic is true and Name_SL is non-blank; otherwise returns Name_PL,
    /// even if it is blank.
    /// </summary>
    public string GetDisplayName(bool isArabic)
        => isArabic && !string.IsNullOrWhiteSpace(Name_SL) ? Name_SL : Name_PL;

    public override string ToString() => Name_PL;
}
