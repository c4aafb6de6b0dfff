/*
 * Extends the outlet client settings with station options for the KDS: the active station, refresh
 * and lateness timing, and grid, font, tone and sidebar preferences.
 */
namespace Jasmine.Outlet.Core.Services
{
    public interface IKdsClientSettings : IOutletClientSettings
    {
        long StationId { get; set; }
        string StationNamePL { get; set; }
        /// <summary>
        /// Only the SL station name is nullable.
        /// </summary>
        string? StationNameSL { get; set; }

        bool AutoRefresh { get; set; }
        int RefreshTimeSeconds { get; set; }
        int ConsiderLateMinutes { get; set; }

        bool ShowDualLanguageItems { get; set; }
        int FontScaleDelta { get; set; }
        int KdsGridColumns { get; set; }
        int KdsGridRows { get; set; }
        string AlertToneFile { get; set; }
        string TabletSidebarWidthMode { get; set; }

        string GetActiveStationDisplayName();
    }
}
