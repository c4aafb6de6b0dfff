/*
 * Carries the writable part of a fee mapping: the fee ID, its Deliverect key, the active flag and
 * who changed it.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

public class DeliverectFeeMappingUpsertModel
{
    [JsonPropertyName("fee_ID")]
    public long Fee_ID { get; set; }

    [JsonPropertyName("deliverect_Fee_Key")]
    public string Deliverect_Fee_Key { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a body that omits isActive marks the mapping active.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool isActive { get; set; } = true;

    [JsonPropertyName("changed_By")]
    public string? Changed_By { get; set; }
}
