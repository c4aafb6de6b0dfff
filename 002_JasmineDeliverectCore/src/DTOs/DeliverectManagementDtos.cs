/*
 * Plain data shapes with no behaviour, used for order tracking, order details, diagnostics, driver
 * assignment, settlement accounts, delivery companies, tip registration, order closing and extra
 * fee lines. Only the tip response record names its JSON fields; every other type here serializes
 * under whatever naming the serializer is configured with. Collections are initialized to empty
 * lists, so readers can enumerate them without null checks, while single nested objects and many
 * scalars stay nullable.
 */
using System.Text.Json.Serialization;
using Jasmine.Outlet.Core.DTOs;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// One row of an order's status history; PreviousStatus is nullable so an entry can exist with no
/// prior status, while NewStatus is always set.
/// </summary>
public class DeliverectTrackerEntryDto
{
    public long TrackerId { get; set; }
    public long MasterId { get; set; }
    public string DeliverectOrderId { get; set; } = string.Empty;
    public int OrderSeq { get; set; }
    public string ChannelOrderDisplayId { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public int? PreviousStatus { get; set; }
    public int NewStatus { get; set; }
    public string StatusDescription { get; set; } = string.Empty;
    public string? ActionBy { get; set; }
    public DateTime ActionDateTime { get; set; }
    public string? Reason { get; set; }
    public int? PrepTimeMinutes { get; set; }
    public string? ReceiptId { get; set; }
    public string ActionSource { get; set; } = string.Empty;
    /// <summary>
    /// The pending flag and the error text are independent fields; nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public bool ChannelUpdatePending { get; set; }
    public string? ChannelUpdateError { get; set; }
}

/// <summary>
/// Master is nullable while Items, Tracker and Payments start empty, so callers must null-check
/// only the master.
/// </summary>
public class DeliverectOrderDetailsResultDto
{
    public DeliverectActiveOrderDto? Master { get; set; }
    public List<OrderDetailDto> Items { get; set; } = new();
    public List<DeliverectTrackerEntryDto> Tracker { get; set; } = new();
    public List<PaymentTenderDto> Payments { get; set; } = new();
}

public class DeliverectDiagnosticsDto
{
    public long Customer_ID { get; set; }
    public long Restaurant_ID { get; set; }
    public long Outlet_ID { get; set; }
    public string? Currency_Symbol { get; set; }
    public int Currency_Decimals { get; set; }
    public string? Environment { get; set; }
    public string? Deliverect_Client_ID { get; set; }
    public string? Deliverect_Location_ID { get; set; }
    public string? Deliverect_Account_ID { get; set; }
    public string? PublicWebhookUrl { get; set; }
    public bool Auto_Accept { get; set; }
    public bool Auto_Print { get; set; }
    public bool EnableHmacValidation { get; set; }
    public string? DatabaseServer { get; set; }
    public string? DatabaseName { get; set; }
    public bool IsDatabaseHealthy { get; set; }
    public string? DatabaseStatus { get; set; }
    public string? ServerLocalTime { get; set; }
    public string? TimeZoneName { get; set; }
    public string? MachineName { get; set; }
}

/// <summary>
/// DriverId is optional, while DriverName is non-null and starts as an empty string.
/// </summary>
public class AssignDriverRequestDto
{
    public long? DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;
}

public class SettlementAccountDto
{
    public long AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string? AccountNamePL { get; set; }
    public string? AccountNameSL { get; set; }
    /// <summary>
    /// A null Balance is distinct from a zero balance.
    /// </summary>
    public decimal? Balance { get; set; }
}

public class DeliveryCompanyDto
{
    public long Customer_ID { get; set; }
    public long Restaurant_ID { get; set; }
    public long Company_ID { get; set; }
    public long Receivables_Account { get; set; }
    public long Expenses_Account { get; set; }
    /// <summary>
    /// The three per-order charge values are plain decimals with no range or sign enforced here.
    /// </summary>
    public decimal Per_Order_Percentage { get; set; }
    public decimal Per_Order_Fixed { get; set; }
    public decimal Per_Order_Minimum { get; set; }
    public string? Remarks { get; set; }
    public string Company_Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so an object created or deserialized without this field counts as active.
    /// </summary>
    public bool isActive { get; set; } = true;
    public long? Deliverect_Channel_ID { get; set; }
    public string? Deliverect_Channel_Link_ID { get; set; }
}

/// <summary>
/// The property: target puts each JSON name on the record's generated property, so the values
/// serialize as orderTips and valueWithTips rather than under the parameter names.
/// </summary>
public sealed record RegisterOrderTipResponseDto([property: JsonPropertyName("orderTips")] decimal Order_Tips, [property: JsonPropertyName("valueWithTips")] decimal Value_With_Tips);

public class CloseOrderRequestDto
{
    public List<PaymentTenderDto> Payments { get; set; } = new();
    /// <summary>
    /// When a request omits these fields, they keep the fixed texts "Single Payment" and
    /// "Operator".
    /// </summary>
    public string PaymentOption { get; set; } = "Single Payment";
    public decimal CustomerCash { get; set; }
    public decimal CustomerChange { get; set; }
    public decimal OrderTips { get; set; }
    public long? CompanyId { get; set; }
    public string CashierName { get; set; } = "Operator";
}

public class CloseOrderResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long MasterId { get; set; }
    /// <summary>
    /// Has no initializer, so it stays at default(DateTime) unless it is set.
    /// </summary>
    public DateTime CloseDateTime { get; set; }
    public List<PaymentTenderDto> Payments { get; set; } = new();
    public decimal TotalPaid { get; set; }
}

/// <summary>
/// One extra fee line, carrying a name in each of two languages and a single VAT-inclusive amount.
/// </summary>
public sealed class DeliverectOrderExtraFeeLineDto
{
    public string FeeNamePL { get; set; } = string.Empty;
    public string FeeNameSL { get; set; } = string.Empty;
    public decimal AmountIncludingVat { get; set; }
}
