/*
 * Holds global parameter rows and restaurant settings, reading one flag from JSON in whatever form
 * it arrives and exposing it as an integer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jasmine.Outlet.Core.DTOs;

public class GlobalSettingDto
{
    public string Parameter_Kind { get; set; } = string.Empty;
    public string Parameter_Code { get; set; } = string.Empty;
    public string Parameter_Value { get; set; } = string.Empty;
}

public class RestaurantSettingsDto
{
    /// <summary>
    /// Kept as a raw JsonElement so that booleans, numbers and strings all deserialize without
    /// error.
    /// </summary>
    [JsonPropertyName("Takeaway_Ask_For_Customer_Info")]
    public JsonElement RawTakeawayAsk { get; set; }

    [JsonIgnore]
    public int Takeaway_Ask_For_Customer_Info
    {
        get
        {
            // true gives 1, false gives 0, a number that fits Int32 gives its value, "3" gives 3
            // and "true" gives 1; anything else, including null or a property absent from the JSON
            // (Undefined), gives 0.
            return RawTakeawayAsk.ValueKind switch
            {
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                JsonValueKind.Number when RawTakeawayAsk.TryGetInt32(out var v) => v,
                JsonValueKind.String when int.TryParse(RawTakeawayAsk.GetString(), out var v) => v,
                JsonValueKind.String when bool.TryParse(RawTakeawayAsk.GetString(), out var b) => b ? 1 : 0,
                _ => 0
            };
        }
    }
    public decimal Sales_VAT_Percentage { get; set; }
    public string Currency_Symbol_PL { get; set; } = "QR";
    public string Currency_Symbol_SL { get; set; } = "ر.ق";
    public int Currency_Minor_Unit { get; set; } = 2;
}
