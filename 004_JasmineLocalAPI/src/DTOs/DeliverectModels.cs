/*
 * Plain data shapes with no logic, exchanged between this API, its callers and the ordering
 * platform: order prep-delay and status requests, POS registration, diagnostics, floor, table and
 * holiday sync, driver assignment, payment tenders, order closing and tips, store-status webhooks,
 * and stored integration settings. Validation comes only from DataAnnotations attributes, so it
 * takes effect only where model validation runs on these types. Properties marked with
 * JsonPropertyName keep their camelCase wire names whatever naming policy the serializer uses.
 * Properties without that attribute follow the serializer's configured policy.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jasmine.Deliverect.Core.DTOs;

namespace JasmineLocalAPI.DTOs;

public class DeliverectOrderPrepDelayRequest
{
    /// <summary>
    /// The three scope ids are nullable, so a caller may leave any of them out of the body and they
    /// deserialize as null.
    /// </summary>
    public long? Customer_ID { get; set; }
    public long? Restaurant_ID { get; set; }
    public long? Outlet_ID { get; set; }

    /// <summary>
    /// Required rejects the empty-string default, so a body without this key fails validation.
    /// </summary>
    [Required]
    public string Deliverect_Order_ID { get; set; } = string.Empty;
    
    /// <summary>
    /// Range(1, 120) fails validation for 0, negative values and anything above 120; Required adds
    /// nothing for a non-nullable int.
    /// </summary>
    [Required]
    [Range(1, 120)]
    public int Minutes { get; set; }
}

public class DeliverectOrderPrepDelayResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Deliverect_Order_ID { get; set; } = string.Empty;
    public int MinutesAdded { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object was constructed, unless the code building the
    /// response assigns it.
    /// </summary>
    public DateTime Executed_At { get; set; } = DateTime.UtcNow;
}

public class DeliverectOrderStatusUpdateRequest
{
    public long? Customer_ID { get; set; }
    public long? Restaurant_ID { get; set; }
    public long? Outlet_ID { get; set; }

    [Required]
    public string Deliverect_Order_ID { get; set; } = string.Empty;
    
    /// <summary>
    /// An int can never be null, so Required accepts any number here, including 0 when the key is
    /// absent, and no range is checked.
    /// </summary>
    [Required]
    public int Status { get; set; }
    
    public string? ReceiptId { get; set; }
    public string? Reason { get; set; }      // Optional reason
}

public class DeliverectOrderStatusUpdateResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Deliverect_Order_ID { get; set; } = string.Empty;
    
    public int Status { get; set; }
    
    public string? ReceiptId { get; set; }
    /// <summary>
    /// Like Executed_At, this holds the construction time in UTC unless it is overwritten.
    /// </summary>
    public DateTime Updated_At { get; set; } = DateTime.UtcNow;
}

// --- Request / Response DTOs for specific actions ---

/// <summary>
/// What Deliverect posts when it registers the POS for a location. The account and location come
/// under either of two names each; ExternalLocationId (or PosLocationId) is the outlet's
/// Jasmine_Location_ID.
/// </summary>
public class DeliverectPosRegistrationRequest
{
    public string? AccountId { get; set; }
    public string? Account { get; set; }
    public string? LocationId { get; set; }
    public string? Location { get; set; }
    public string? ExternalLocationId { get; set; }
    public string? PosLocationId { get; set; }
    public string? LocationName { get; set; }
}

/// <summary>
/// The fixed camelCase names are the keys the registration caller reads back, one callback URL for
/// each kind of event or sync.
/// </summary>
public class DeliverectPosRegistrationResponse
{
    [JsonPropertyName("ordersWebhookURL")]
    public string OrdersWebhookURL { get; set; } = string.Empty;

    [JsonPropertyName("syncProductsURL")]
    public string SyncProductsURL { get; set; } = string.Empty;

    [JsonPropertyName("syncFloorsURL")]
    public string SyncFloorsURL { get; set; } = string.Empty;

    [JsonPropertyName("syncTablesURL")]
    public string SyncTablesURL { get; set; } = string.Empty;

    [JsonPropertyName("operationsWebhookURL")]
    public string OperationsWebhookURL { get; set; } = string.Empty;

    [JsonPropertyName("storeStatusWebhookURL")]
    public string StoreStatusWebhookURL { get; set; } = string.Empty;

    [JsonPropertyName("taxCalculationWebhookURL")]
    public string TaxCalculationWebhookURL { get; set; } = string.Empty;
}

public class SystemDiagnosticsDto
{
    /// <summary>
    /// "Staging", "Connected" and true are the values reported when the code filling this object
    /// does not set these fields.
    /// </summary>
    public string Environment { get; set; } = "Staging";
    public long Customer_ID { get; set; }
    public long Restaurant_ID { get; set; }
    public long Outlet_ID { get; set; }
    public string Currency_Symbol { get; set; } = string.Empty;
    public int Currency_Decimals { get; set; }
    public string Deliverect_Location_ID { get; set; } = string.Empty;
    public string Jasmine_Location_ID { get; set; } = string.Empty;
    public string Deliverect_Account_ID { get; set; } = string.Empty;
    public string Deliverect_Client_ID { get; set; } = string.Empty;
    
    public string PublicWebhookUrl { get; set; } = string.Empty;
    public bool Auto_Accept { get; set; }
    public bool Auto_Print { get; set; }
    public bool EnableHmacValidation { get; set; }
    
    public string DatabaseServer { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string DatabaseStatus { get; set; } = "Connected";
    public bool IsDatabaseHealthy { get; set; } = true;
    
    public string MachineName { get; set; } = string.Empty;
    public string ServerLocalTime { get; set; } = string.Empty;
    public string ServerUtcTime { get; set; } = string.Empty;
    public string TimeZoneName { get; set; } = string.Empty;
    public string ApiHost { get; set; } = string.Empty;
}

/// <summary>
/// Wraps the opening-hours items in a single "locations" array, which starts empty so it never
/// serializes as null.
/// </summary>
public class DeliverectUpdateOpeningHoursPayload
{
    [JsonPropertyName("locations")]
    public List<DeliverectLocationOpeningHoursItem> Locations { get; set; } = new();
}

public class DeliverectHolidaysResponseDto
{
    [JsonPropertyName("holidays")]
    public List<DeliverectHolidayDto> Holidays { get; set; } = new();
}

public class DeliverectSyncFloorsResponseDto
{
    [JsonPropertyName("floors")]
    public List<DeliverectFloorDto> Floors { get; set; } = new();
}

public class DeliverectSyncTablesResponseDto
{
    [JsonPropertyName("tables")]
    public List<DeliverectTableDto> Tables { get; set; } = new();
}

public class AssignDriverRequestDto
{
    /// <summary>
    /// Required fails on a missing or empty driverName, while driverId may be omitted and stays
    /// null.
    /// </summary>
    [Required]
    [JsonPropertyName("driverName")]
    public string DriverName { get; set; } = string.Empty;

    [JsonPropertyName("driverId")]
    public long? DriverId { get; set; }
}

public class SettlementAccountDto
{
    [JsonPropertyName("accountId")]
    public long AccountId { get; set; }

    [JsonPropertyName("accountName")]
    public string AccountName { get; set; } = string.Empty;

    /// <summary>
    /// Both alternate names are optional and stay null when absent.
    /// </summary>
    [JsonPropertyName("accountNamePL")]
    public string? AccountNamePL { get; set; }

    [JsonPropertyName("accountNameSL")]
    public string? AccountNameSL { get; set; }

    /// <summary>
    /// Nullable, so a missing balance is distinguishable from a balance of zero.
    /// </summary>
    [JsonPropertyName("balance")]
    public decimal? Balance { get; set; }
}

public class PaymentTenderDto
{
    [Required]
    [JsonPropertyName("accountId")]
    public long AccountId { get; set; }

    /// <summary>
    /// Unlike AccountId and Amount, where Required cannot catch a missing value on a non-nullable
    /// type, an absent or empty paymentKind fails validation.
    /// </summary>
    [Required]
    [JsonPropertyName("paymentKind")]
    public string PaymentKind { get; set; } = string.Empty;

    [Required]
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }

    /// <summary>
    /// Not marked Required, so it stays empty when the request leaves it out.
    /// </summary>
    [JsonPropertyName("accountName")]
    public string AccountName { get; set; } = string.Empty;
}

public class CloseOrderResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long MasterId { get; set; }
    public DateTime CloseDateTime { get; set; }
    public decimal TotalPaid { get; set; }
    public List<PaymentTenderDto> Payments { get; set; } = new();
}

/// <summary>
/// OrderTips is nullable so that Required can tell an absent "orderTips" key apart from an explicit
/// 0.
/// </summary>
public sealed class RegisterOrderTipRequestDto
{
    [Required]
    [JsonPropertyName("orderTips")]
    public decimal? OrderTips { get; set; }
}

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so the record
/// serializes as {"orderTips":…,"valueWithTips":…} rather than using the underscored parameter
/// names.
/// </summary>
public sealed record RegisterOrderTipResponseDto(
    [property: JsonPropertyName("orderTips")] decimal Order_Tips,
    [property: JsonPropertyName("valueWithTips")] decimal Value_With_Tips
);

public class CloseOrderRequestDto
{
    [JsonPropertyName("companyId")]
    public long? CompanyId { get; set; }

    /// <summary>
    /// Required only checks for null, so an empty payments array passes, while an explicit
    /// "payments": null fails.
    /// </summary>
    [Required]
    [JsonPropertyName("payments")]
    public List<PaymentTenderDto> Payments { get; set; } = new();
    
    [JsonPropertyName("customerCash")]
    public decimal CustomerCash { get; set; }
    
    /// <summary>
    /// When the request omits them, "Single Payment" and "Operator" remain as the payment option
    /// and cashier name.
    /// </summary>
    [JsonPropertyName("paymentOption")]
    public string PaymentOption { get; set; } = "Single Payment";
    
    [JsonPropertyName("customerChange")]
    public decimal CustomerChange { get; set; }
    
    [JsonPropertyName("orderTips")]
    public decimal OrderTips { get; set; }
    
    [JsonPropertyName("cashierName")]
    public string CashierName { get; set; } = "Operator";
}

/// <summary>
/// Unlike the other list wrappers, this list is not initialised, so it is null when the webhook
/// body lacks the key.
/// </summary>
public class DeliverectStoreStatusWebhookPayload
{
    [JsonPropertyName("storeStatusSyncUpdates")]
    public List<DeliverectStoreStatusSyncUpdateItem>? StoreStatusSyncUpdates { get; set; }
}

public class DeliverectSettingsDto
{
    public long Customer_ID { get; set; }
    public long Restaurant_ID { get; set; }
    public long Outlet_ID { get; set; }
    public string Client_ID { get; set; } = string.Empty;
    /// <summary>
    /// Client_Secret and WebhookSecret are carried in plain string properties on this DTO.
    /// </summary>
    public string Client_Secret { get; set; } = string.Empty;
    public string Account_ID { get; set; } = string.Empty;
    public string Location_ID { get; set; } = string.Empty;
    public string Jasmine_Location_ID { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool UseProductionAPI { get; set; }
    public string? PublicWebhookLocalUrl { get; set; }
    public bool EnableHmacValidation { get; set; }
    public string? WebhookSecret { get; set; }
    public bool Auto_Accept { get; set; }
    public bool Auto_Print { get; set; }
    public int Heartbeat_Interval_Sec { get; set; }
    public int Default_Prep_Minutes { get; set; }
    public DateTime Created_DateTime { get; set; }
    /// <summary>
    /// Nullable, unlike Created_DateTime, so it stays null until a value is set.
    /// </summary>
    public DateTime? Updated_DateTime { get; set; }
    public string? Updated_By { get; set; }
}
