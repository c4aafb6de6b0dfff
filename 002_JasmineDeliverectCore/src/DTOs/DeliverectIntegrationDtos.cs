using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Defaults span the whole day, 00:00 to 23:59, so an entry with only a day set means open all day.
/// </summary>
public class DeliverectOpeningHourDto
{
    [JsonPropertyName("dayOfWeek")]
    public int DayOfWeek { get; set; }
    [JsonPropertyName("startTime")]
    public string StartTime { get; set; } = "00:00";
    [JsonPropertyName("endTime")]
    public string EndTime { get; set; } = "23:59";
}

public class DeliverectUpdateOpeningHoursRequest
{
    [JsonPropertyName("locationId")]
    public string? LocationId { get; set; }
    [JsonPropertyName("openingHours")]
    public List<DeliverectOpeningHourDto> OpeningHours { get; set; } = new();
    /// <summary>
    /// Defaults to true, so an opening-hours update asks for it to be applied unless a caller turns
    /// this off.
    /// </summary>
    [JsonPropertyName("triggerUpdate")]
    public bool TriggerUpdate { get; set; } = true;
}

/// <summary>
/// A location's weekly opening hours as the API's opening-hours read returns them, with the
/// location and its channel links.
/// </summary>
public class DeliverectOpeningHoursResponseDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("locationName")]
    public string? LocationName { get; set; }
    [JsonPropertyName("openingHours")]
    public List<DeliverectOpeningHourDto> OpeningHours { get; set; } = new();
    [JsonPropertyName("channels")]
    public List<DeliverectOpeningHoursChannelDto> Channels { get; set; } = new();
}

/// <summary>
/// One channel link of the location. Status is the link's lifecycle status, not whether it trades now.
/// </summary>
public class DeliverectOpeningHoursChannelDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("channelName")]
    public string? ChannelName { get; set; }
    [JsonPropertyName("channel")]
    public int Channel { get; set; }
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

/// <summary>
/// Both times default to empty; callers must set them to describe a real holiday period.
/// </summary>
public class DeliverectHolidayDto
{
    [JsonPropertyName("startTime")]
    public string StartTime { get; set; } = string.Empty;
    [JsonPropertyName("endTime")]
    public string EndTime { get; set; } = string.Empty;
}

public class DeliverectUpdateHolidaysRequest
{
    public string? LocationId { get; set; }
    public List<DeliverectHolidayDto> Holidays { get; set; } = new();
}

public class DeliverectItemSnoozeRequest
{
    [JsonPropertyName("plu")]
    public string Plu { get; set; } = string.Empty;
    [JsonPropertyName("isAvailable")]
    public bool IsAvailable { get; set; }
    /// <summary>
    /// SnoozeMinutes and SnoozeEnd are both optional and can each be left null.
    /// </summary>
    [JsonPropertyName("snoozeMinutes")]
    public int? SnoozeMinutes { get; set; }
    [JsonPropertyName("snoozeEnd")]
    public DateTime? SnoozeEnd { get; set; }
}

/// <summary>
/// Result of a snooze or un-snooze. Success and Message are nullable: a reply without them is read
/// as success with the caller's default text.
/// </summary>
public class DeliverectItemSnoozeResponse
{
    public bool? Success { get; set; }
    public string? Message { get; set; }
    public string Plu { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
}

public class DeliverectSnoozedProductDto
{
    public string Plu { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Channel { get; set; }
    /// <summary>
    /// Times are kept as strings exactly as received; no date parsing happens on this type.
    /// </summary>
    public string? SnoozeStart { get; set; }
    public string? SnoozeEnd { get; set; }
    public bool IsIndefinite { get; set; }
}

/// <summary>
/// Envelope of the snoozed-items read; the Local API sends the list as "products".
/// </summary>
public class DeliverectSnoozedListResponse
{
    [JsonPropertyName("products")]
    public List<DeliverectSnoozedProductDto>? Items { get; set; }
}

public class DeliverectStoreStatusResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool? IsActive { get; set; }
    public int? PreparationTimeDelay { get; set; }
    /// <summary>
    /// Set when the object is constructed, so it records the moment the response was built, in UTC,
    /// unless the handler overwrites it.
    /// </summary>
    public DateTime Executed_At { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Outcome of an on-demand menu push; the Local API answers 200 with Success false when the push
/// failed, so the flag, not the status code, tells the outcome.
/// </summary>
public class DeliverectMenuSyncResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class DeliverectFloorsSyncResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class DeliverectTablesSyncResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Response shape of a connection test. Every field is nullable because any of them may be missing
/// from the reply.
/// </summary>
internal sealed class DeliverectTestConnectionResponse
{
    public bool? Success { get; set; }
    public string? Message { get; set; }
    public string? Environment { get; set; }
    public string? Account_ID { get; set; }
}
