/*
 * Describes a kitchen station, active by default, with two names.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class KitchenStationDto
{
    public long Station_ID { get; set; }
    public string Station_Name_PL { get; set; } = string.Empty;
    public string Station_Name_SL { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Prefers Station_Name_SL when isArabic and Station_Name_PL otherwise, and falls back to the
    /// other name when the chosen one is blank.
    /// </summary>
    public string GetDisplayName(bool isArabic)
    {
        if (isArabic && !string.IsNullOrWhiteSpace(Station_Name_SL))
        {
            return Station_Name_SL;
        }

        return !string.IsNullOrWhiteSpace(Station_Name_PL) ? Station_Name_PL : Station_Name_SL;
    }

    public override string ToString() => Station_Name_PL;
}
