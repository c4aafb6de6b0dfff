/*
 * Defines the JSON shape of one recorded operation event for a location and channel link,
 * including the raw payload. It also defines the envelope that wraps a list of these events.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

public class DeliverectOperationEventDto
{
    /// <summary>
    /// The JSON names here are camelCase, unlike the underscore style used by the fee DTOs, so the
    /// attributes are what bind them.
    /// </summary>
    [JsonPropertyName("trackerId")]
    public long Tracker_ID { get; set; }

    [JsonPropertyName("locationId")]
    public string? Location_ID { get; set; }

    [JsonPropertyName("channelLinkId")]
    public string? Channel_Link_ID { get; set; }

    [JsonPropertyName("channelId")]
    public int? Channel_ID { get; set; }

    [JsonPropertyName("channelName")]
    public string? Channel_Name { get; set; }

    [JsonPropertyName("webhookType")]
    public string? Webhook_Type { get; set; }

    [JsonPropertyName("operationType")]
    public string? Operation_Type { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Nullable, so an event that does not carry the flag stays distinct from one that sets it to
    /// false.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool? Is_Active { get; set; }

    [JsonPropertyName("prepTimeDelay")]
    public int? Prep_Time_Delay { get; set; }

    [JsonPropertyName("actionSource")]
    public string? Action_Source { get; set; }

    [JsonPropertyName("actionBy")]
    public string? Action_By { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Holds the payload as an unparsed string, and nothing here reads it back into fields.
    /// </summary>
    [JsonPropertyName("rawPayload")]
    public string? Raw_Payload { get; set; }

    /// <summary>
    /// Nullable, unlike Created_At below, so an event may lack its own timestamp while the record
    /// time is always present.
    /// </summary>
    [JsonPropertyName("eventDateTime")]
    public DateTime? Event_DateTime { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime Created_At { get; set; }
}

/// <summary>
/// Envelope of the recent-operations read; the Local API sends the rows as "operations".
/// </summary>
public class DeliverectOperationsListResponse
{
    /// <summary>
    /// With no JsonPropertyName attribute, binding the lowercase JSON name depends on the
    /// serializer options used. The list is null when the field is missing.
    /// </summary>
    public List<DeliverectOperationEventDto>? Operations { get; set; }
}
