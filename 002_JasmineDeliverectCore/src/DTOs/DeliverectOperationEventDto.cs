using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// One logged hub event. Every field but the ids and creation time is nullable, since a webhook may
/// omit any of them.
/// </summary>
public class DeliverectOperationEventDto
{
    [JsonPropertyName("tracker_ID")]
    public long Tracker_ID { get; set; }

    [JsonPropertyName("location_ID")]
    public string? Location_ID { get; set; }

    [JsonPropertyName("channel_Link_ID")]
    public string? Channel_Link_ID { get; set; }

    [JsonPropertyName("channel_ID")]
    public int? Channel_ID { get; set; }

    [JsonPropertyName("channel_Name")]
    public string? Channel_Name { get; set; }

    [JsonPropertyName("webhook_Type")]
    public string? Webhook_Type { get; set; }

    [JsonPropertyName("operation_Type")]
    public string? Operation_Type { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("is_Active")]
    public bool? Is_Active { get; set; }

    [JsonPropertyName("prep_Time_Delay")]
    public int? Prep_Time_Delay { get; set; }

    [JsonPropertyName("action_Source")]
    public string? Action_Source { get; set; }

    [JsonPropertyName("action_By")]
    public string? Action_By { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Holds the received payload as text, unparsed.
    /// </summary>
    [JsonPropertyName("raw_Payload")]
    public string? Raw_Payload { get; set; }

    /// <summary>
    /// Nullable because the event may carry no time of its own; Created_At is always set.
    /// </summary>
    [JsonPropertyName("event_DateTime")]
    public DateTime? Event_DateTime { get; set; }

    [JsonPropertyName("created_At")]
    public DateTime Created_At { get; set; }
}
