/*
 * Describes one fee mapping row as exchanged in JSON. It ties a fee at a customer, restaurant and
 * outlet scope to a Deliverect fee key, and carries an active flag and change audit fields.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

public class DeliverectFeeMappingModel
{
    [JsonPropertyName("customer_ID")]
    public long Customer_ID { get; set; }

    [JsonPropertyName("restaurant_ID")]
    public long Restaurant_ID { get; set; }

    [JsonPropertyName("outlet_ID")]
    public long Outlet_ID { get; set; }

    [JsonPropertyName("fee_ID")]
    public long Fee_ID { get; set; }

    [JsonPropertyName("fee_Name_PL")]
    public string? Fee_Name_PL { get; set; }

    [JsonPropertyName("fee_Name_SL")]
    public string? Fee_Name_SL { get; set; }

    /// <summary>
    /// Starts as an empty string, so a JSON body that omits the key leaves it empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("deliverect_Fee_Key")]
    public string Deliverect_Fee_Key { get; set; } = string.Empty;

    [JsonPropertyName("isActive")]
    public bool isActive { get; set; }

    /// <summary>
    /// Not nullable, so an absent value deserializes to DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("changed_Date")]
    public DateTime Changed_Date { get; set; }

    [JsonPropertyName("changed_By")]
    public string Changed_By { get; set; } = string.Empty;
}
