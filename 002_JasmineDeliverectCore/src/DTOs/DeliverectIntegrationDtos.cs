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
/// Both times default to empty; callers must set them to describe a real holiday period.
/// </summary>
public class DeliverectHolidayDto
{
    [JsonPropertyName("startTime")]
    public string StartTime { get; set; } = string.Empty;
    [JsonPropertyName("endTime")]
    public string EndTime { get; set; } = string.Empty;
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
