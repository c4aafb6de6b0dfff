/*
 * Describes a store status change scoped by customer, restaurant and outlet IDs. It can toggle
 * activity, set a preparation delay, limit the change to given channel links and give a disable
 * time.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

public class DeliverectStoreStatusRequest 
{
    [JsonPropertyName("customer_ID")]
    public long? Customer_ID { get; set; }

    [JsonPropertyName("restaurant_ID")]
    public long? Restaurant_ID { get; set; }

    [JsonPropertyName("outlet_ID")]
    public long? Outlet_ID { get; set; }

    /// <summary>
    /// Every field is nullable, so an omitted value can be told apart from false or zero.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool? IsActive { get; set; }

    [JsonPropertyName("preparationTimeDelay")]
    public int? PreparationTimeDelay { get; set; }

    [JsonPropertyName("channelLinks")]
    public List<string>? ChannelLinks { get; set; }

    /// <summary>
    /// Kept as a string, and no format is checked here.
    /// </summary>
    [JsonPropertyName("disableAt")]
    public string? DisableAt { get; set; }
}
