/*
 * Holds shared rules for the kitchen tablet and KDS screens: setting defaults, normalizers that
 * force stored settings into allowed values, side-panel width sizing, and shaping of order data
 * for display. GroupOrderDetails collapses order lines into display rows. The time helpers derive
 * elapsed minutes and lateness from an order's open time against the local clock. The station
 * builder puts a synthetic packaging station ahead of real ones. A fixed credit table is turned
 * once, at type initialization, into numbered alert tones; the tone list and the tone-file
 * normalizer both read them.
 */
using System.Globalization;
using Jasmine.Outlet.Core.DTOs;

namespace Jasmine.Outlet.Core.Helpers;

public static class KdsOrderHelper
{
    public const string KitchenTabletServiceId = "Kitchen_Tablet";
    public const string KdsServiceId = "KDS";
    public const string WaiterPadServiceId = "Waiter_Pad";
    public const long PackagingStationId = -1;
    public const int DefaultRefreshSeconds = 15;
    public const int DefaultConsiderLateMinutes = 20;
    public const string DefaultMasterPassword = "1111";
    public const int DefaultKdsColumns = 4;
    public const int DefaultKdsRows = 1;
    public const string DefaultAlertToneFile = "alert_tone_01.mp3";
    public const string DefaultTabletSidebarMode = "Standard";

    /// <summary>
    /// Each mode gives a ratio, minimum and maximum per side. Each side is its rounded share of
    /// totalWidth clamped to that range. Both sides are then scaled down together when their sum
    /// exceeds 52% of the width and that 52% is over 320. Example, Standard at 700: 140 and 154
    /// clamp up to 175 and 195, and their sum 370 exceeds 364, so a scale of about 0.984 gives 172
    /// and 192. At 600 the cap of 312 is not over 320, so 175 and 195 stay.
    /// </summary>
    public static (double LeftWidth, double RightWidth) CalculateKitchenTabletSidebarWidths(
        double totalWidth,
        string sidebarMode = DefaultTabletSidebarMode)
    {
        if (totalWidth <= 0)
        {
            return (200, 220);
        }

        // The mode is trimmed and lowercased, so "Wide " matches. Null or any other text uses the
        // standard values.
        var (leftColumnRatio, rightColumnRatio, leftMinWidth, rightMinWidth, leftMaxWidth, rightMaxWidth) =
            sidebarMode?.Trim().ToLowerInvariant() switch
            {
                "compact" => (0.18d, 0.20d, 165d, 185d, 250d, 280d),
                "wide" => (0.23d, 0.25d, 195d, 215d, 310d, 350d),
                _ => (0.20d, 0.22d, 175d, 195d, 280d, 320d)
            };

        var left = Math.Clamp(Math.Round(totalWidth * leftColumnRatio), leftMinWidth, leftMaxWidth);
        var right = Math.Clamp(Math.Round(totalWidth * rightColumnRatio), rightMinWidth, rightMaxWidth);

        var remainingMaxForSides = totalWidth * 0.52;
        if (left + right > remainingMaxForSides && remainingMaxForSides > 320)
        {
            var scale = remainingMaxForSides / (left + right);
            // The floors of 150 and 170 apply after scaling, so a side that hits its floor can
            // leave the pair above the cap. Math.Round here rounds midpoints to even.
            left = Math.Max(150, Math.Round(left * scale));
            right = Math.Max(170, Math.Round(right * scale));
        }

        return (left, right);
    }

    /// <summary>
    /// Attribution for each tone: original file name, title, contributor, and a slug used to build
    /// the source link. Position in this array fixes the tone number, so reordering or inserting
    /// entries renumbers tones and changes which sound a stored file name refers to.
    /// </summary>
    private static readonly (string FileName, string Title, string ContributorName, string SourceSlug)[] AlertToneCredits =
    [
        ("universfield-ringtone-021-365652.mp3", "Ringtone 021", "Universfield", "film-special-effects-ringtone-021-365652"),
        ("dragon-studio-alert-444816.mp3", "Alert", "DRAGON-STUDIO", "film-special-effects-alert-444816"),
        ("musicnation782-critical-alert-sound-618931.mp3", "Critical alert Sound", "Music Nation", "film-special-effects-critical-alert-sound-618931"),
        ("universfield-new-notification-09-352705.mp3", "New Notification 09", "Universfield", "film-special-effects-new-notification-09-352705"),
        ("universfield-new-notification-036-485897.mp3", "New Notification 036", "Universfield", "technology-new-notification-036-485897"),
        ("mira_lane-chime-alert-demo-309545.mp3", "Chime Alert (Demo)", "Mira Lane", "film-special-effects-chime-alert-demo-309545"),
        ("universfield-new-notification-026-380249.mp3", "New Notification 026", "Universfield", "film-special-effects-new-notification-026-380249"),
        ("universfield-new-notification-064-494547.mp3", "New Notification 064", "Universfield", "technology-new-notification-064-494547"),
        ("universfield-new-notification-056-494256.mp3", "New Notification 056", "Universfield", "technology-new-notification-056-494256"),
        ("universfield-new-notification-051-494246.mp3", "New Notification 051", "Universfield", "technology-new-notification-051-494246"),
        ("universfield-ringtone-055-494939.mp3", "Ringtone 055", "Universfield", "technology-ringtone-055-494939"),
        ("universfield-ringtone-071-496270.mp3", "Ringtone 071", "Universfield", "technology-ringtone-071-496270"),
        ("universfield-mysterious-ringtone-02-494665.mp3", "Mysterious Ringtone 02", "Universfield", "technology-mysterious-ringtone-02-494665"),
        ("universfield-incoming-phone-call-152490.mp3", "Incoming Phone Call", "Universfield", "film-special-effects-incoming-phone-call-152490"),
        ("universfield-ringtone-078-496337.mp3", "Ringtone 078", "Universfield", "technology-ringtone-078-496337"),
        ("universfield-ringtone-083-496368.mp3", "Ringtone 083", "Universfield", "technology-ringtone-083-496368"),
        ("universfield-ringtone-049-494667.mp3", "Ringtone 049", "Universfield", "technology-ringtone-049-494667")
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below AlertToneCredits; above
    /// it, Select would receive null. Index 0 becomes tone 1, with file alert_tone_01.mp3 and name
    /// "Tone 01", padded to two invariant digits.
    /// </summary>
    private static readonly KdsAlertToneOption[] AlertToneOptions = AlertToneCredits
        .Select((credit, index) =>
        {
            var toneNumber = index + 1;
            var number = toneNumber.ToString("00", CultureInfo.InvariantCulture);
            return new KdsAlertToneOption
            {
                ToneNumber = toneNumber,
                FileName = $"alert_tone_{number}.mp3",
                Name_PL = $"Tone {number}",
                Name_SL = $"نغمة {number}",
                OriginalFileName = credit.FileName,
                OriginalTitle = credit.Title,
                ContributorName = credit.ContributorName,
                SourceUrl = $"https://pixabay.com/sound-effects/{credit.SourceSlug}/"
            };
        })
        .ToArray();

    /// <summary>
    /// Builds new option objects and a new list on each call, so callers never hold the cached
    /// instances.
    /// </summary>
    public static List<KdsAlertToneOption> GetAlertToneOptions()
    {
        return AlertToneOptions
            .Select(tone => new KdsAlertToneOption
            {
                ToneNumber = tone.ToneNumber,
                FileName = tone.FileName,
                Name_PL = tone.Name_PL,
                Name_SL = tone.Name_SL,
                OriginalFileName = tone.OriginalFileName,
                OriginalTitle = tone.OriginalTitle,
                ContributorName = tone.ContributorName,
                SourceUrl = tone.SourceUrl
            })
            .ToList();
    }

    /// <summary>
    /// Matches the trimmed input case-insensitively against the generated file names and returns
    /// the table's own spelling, so " ALERT_TONE_03.MP3 " gives alert_tone_03.mp3. Null, blank or
    /// unmatched names give DefaultAlertToneFile.
    /// </summary>
    public static string NormalizeAlertToneFile(string? fileName)
    {
        var candidate = fileName?.Trim();
        var tone = Array.Find(
            AlertToneOptions,
            item => string.Equals(item.FileName, candidate, StringComparison.OrdinalIgnoreCase));
        return tone?.FileName ?? DefaultAlertToneFile;
    }

    /// <summary>
    /// Only 4, 5 and 6 pass through. Every other value, including 3 or 7, becomes 4 rather than the
    /// nearest limit.
    /// </summary>
    public static int ClampKdsColumns(int columns)
    {
        return columns switch
        {
            5 => 5,
            6 => 6,
            _ => 4
        };
    }

    public static int ClampKdsRows(int rows)
    {
        return rows == 2 ? 2 : 1;
    }

    public static int ClampFontScaleDelta(int delta)
    {
        return Math.Clamp(delta, MinFontScaleDelta, MaxFontScaleDelta);
    }

    /// <summary>
    /// Adds the clamped delta to the base size, with a floor of 10: base 12 with delta -4 gives 10,
    /// not 8.
    /// </summary>
    public static double GetScaledFontSize(double baseSize, int fontScaleDelta)
    {
        var clamped = ClampFontScaleDelta(fontScaleDelta);
        return Math.Max(10, baseSize + clamped);
    }

    /// <summary>
    /// Counts each delta unit as 5%, whatever the base size: delta -4 shows 80%, 0 shows 100%, and
    /// 12 shows 160%.
    /// </summary>
    public static string GetFontScaleDisplayPercentage(int fontScaleDelta)
    {
        var clamped = ClampFontScaleDelta(fontScaleDelta);
        var percentage = 100 + (clamped * 5);
        return $"{percentage}%";
    }

    public const int DefaultFontScaleDelta = 0;
    public const int MinFontScaleDelta = -4;
    public const int MaxFontScaleDelta = 12;
    public const int FontScaleStep = 2;

    /// <summary>
    /// Drops voided lines, then merges lines that share a trimmed name, trimmed remarks and served
    /// flag into one row. Grouping compares case-sensitively while sorting ignores case, so
    /// "Burger" and "burger" stay separate rows. Unserved rows come before served ones, then rows
    /// are ordered by name and remarks. Example: unserved Burger lines with IDs 10 and 11 and
    /// quantities 1 and 2 become one row with Details_IDs "10,11" and quantity 3.
    /// </summary>
    public static List<GroupedKdsOrderDetailDto> GroupOrderDetails(IEnumerable<OrderDetailDto>? details)
    {
        if (details == null)
        {
            return new List<GroupedKdsOrderDetailDto>();
        }

        return details
            .Where(d => !d.isVoided)
            .GroupBy(d => new
            {
                NamePL = (d.Displayed_Name_PL ?? string.Empty).Trim(),
                Remarks = (d.Remarks ?? string.Empty).Trim(),
                IsServed = d.isServed
            })
            .OrderBy(g => g.Key.IsServed)
            .ThenBy(g => g.Key.NamePL, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.Remarks, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Master ID and displayed names come from the group's first line, untrimmed. A
                // blank secondary name falls back to the primary one, and blank remarks become
                // null.
                var first = g.First();
                return new GroupedKdsOrderDetailDto
                {
                    Master_ID = first.Master_ID,
                    Details_IDs = string.Join(",", g.Select(x => x.Detail_ID).Distinct()),
                    Item_Qty = g.Sum(x => x.Item_Qty),
                    Displayed_Name_PL = first.Displayed_Name_PL ?? string.Empty,
                    Displayed_Name_SL = string.IsNullOrWhiteSpace(first.Displayed_Name_SL) ? first.Displayed_Name_PL ?? string.Empty : first.Displayed_Name_SL,
                    Remarks = string.IsNullOrWhiteSpace(g.Key.Remarks) ? null : g.Key.Remarks,
                    isServed = g.Key.IsServed
                };
            })
            .ToList();
    }

    /// <summary>
    /// Treats DateTime.MinValue and any year up to 1900 as unset and returns 0. Subtraction from
    /// local DateTime.Now ignores DateTime.Kind, so the open time must be local. Partial minutes
    /// are floored and future times give 0: opened at 12:00 with the clock at 12:07:50 gives 7.
    /// </summary>
    public static long GetElapsedMinutes(DateTime openDateTime)
    {
        if (openDateTime <= DateTime.MinValue || openDateTime.Year <= 1900)
        {
            return 0;
        }

        var elapsedTime = DateTime.Now - openDateTime;
        var minutes = elapsedTime.TotalMinutes;
        return minutes > 0 ? (long)Math.Floor(minutes) : 0;
    }

    /// <summary>
    /// Late means strictly more minutes than the threshold: with 20, an order at 20 minutes is on
    /// time and at 21 is late. A threshold of zero or less uses the default, and unset open times
    /// are never late because they report 0.
    /// </summary>
    public static bool IsOrderLate(DateTime openDateTime, int considerLateMinutes = DefaultConsiderLateMinutes)
    {
        var thresholdMins = considerLateMinutes > 0 ? considerLateMinutes : DefaultConsiderLateMinutes;
        return GetElapsedMinutes(openDateTime) > thresholdMins;
    }

    /// <summary>
    /// Uses a twelve-hour clock with invariant AM/PM, so 14:05 becomes "02:05 PM".
    /// </summary>
    public static string FormatShortTime(DateTime openDateTime)
    {
        if (openDateTime <= DateTime.MinValue || openDateTime.Year <= 1900)
        {
            return string.Empty;
        }

        return openDateTime.ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    public static string FormatTimeWithElapsed(DateTime openDateTime, bool isArabic = false)
    {
        // Repeats the unset check so the result is empty rather than a bare " (0 Min)" suffix.
        if (openDateTime <= DateTime.MinValue || openDateTime.Year <= 1900)
        {
            return string.Empty;
        }

        var clock = FormatShortTime(openDateTime);
        var elapsedMins = GetElapsedMinutes(openDateTime);

        if (!isArabic)
        {
            return $"{clock} ({elapsedMins} Min)";
        }
        else
        {
            return $"{clock} ({elapsedMins} د)";
        }
    }

    /// <summary>
    /// Uses the descriptions carried on the order first: the secondary one when isArabic and it is
    /// not blank, otherwise the primary one. Only when neither applies does the numeric kind map to
    /// fixed labels, with 5 and unlisted kinds getting a generic label.
    /// </summary>
    public static string GetOrderKindDisplay(OrderMasterDto master, bool isArabic)
    {
        if (isArabic && !string.IsNullOrWhiteSpace(master.Order_Kind_Desc_SL))
        {
            return master.Order_Kind_Desc_SL!;
        }
        if (!string.IsNullOrWhiteSpace(master.Order_Kind_Desc_PL))
        {
            return master.Order_Kind_Desc_PL!;
        }

        return master.Order_Kind switch
        {
            1 => isArabic ? "محلي" : "Dine-In",
            2 => isArabic ? "سفري" : "Takeaway",
            3 => isArabic ? "توصيل" : "Delivery",
            4 => isArabic ? "تموين" : "Catering",
            6 => isArabic ? "إتلاف" : "Wastage",
            7 => isArabic ? "شركات توصيل" : "Delivery Co.",
            _ => isArabic ? "طلب" : "Order"
        };
    }

    /// <summary>
    /// Kinds without their own icon, including 4 and 6, reuse the dine-in icon.
    /// </summary>
    public static string GetOrderKindIcon(long orderKind)
    {
        return orderKind switch
        {
            1 => "ic_dinein.png",
            2 => "ic_takeaway.png",
            3 => "ic_direct_delivery.png",
            7 => "ic_delivery_company.png",
            _ => "ic_dinein.png"
        };
    }

    /// <summary>
    /// Puts the packaging station first, then the input stations that are active and have an ID
    /// above zero, in input order. Null input still yields the one-entry list.
    /// </summary>
    public static List<KitchenStationDto> BuildStationsListWithPackaging(IEnumerable<KitchenStationDto>? stations)
    {
        var list = new List<KitchenStationDto>
        {
            new KitchenStationDto
            {
                Station_ID = PackagingStationId,
                Station_Name_PL = "Packaging Station",
                Station_Name_SL = "محطة التغليف والتجميع",
                IsActive = true
            }
        };

        if (stations != null)
        {
            foreach (var s in stations.Where(s => s.Station_ID > 0 && s.IsActive))
            {
                list.Add(s);
            }
        }

        return list;
    }
}
