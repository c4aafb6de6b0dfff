/*
 * Data-transfer shapes for a delivery-platform integration, covering settings updates, channels,
 * outlet-channel links, fee mappings, incoming order webhooks, bills and restaurant fees. The
 * types have no behaviour; each one is just properties with initial values. Request classes carry
 * DataAnnotations attributes, which an MVC-style model validator can check. The webhook and bill
 * classes use System.Text.Json JsonPropertyName attributes, so their JSON keys are camelCase or
 * underscore-prefixed even though the C# names differ. The remaining DTOs have no attributes, so
 * how their property names appear in JSON depends on the serializer settings in use.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Every property here is nullable, so a caller can send any subset of settings. A field
    /// missing from the body stays null, which keeps "not provided" apart from false, 0 or an empty
    /// string; what an update does with nulls is up to the code that reads this request.
    /// </summary>
    public class DeliverectSettingsUpdateRequest
    {
        public bool? IsEnabled { get; set; }
        public string? Client_ID { get; set; }
        public string? Client_Secret { get; set; }
        public string? Account_ID { get; set; }
        public string? Location_ID { get; set; }
        public string? Jasmine_Location_ID { get; set; }
        public bool? UseProductionAPI { get; set; }
        public string? PublicWebhookLocalUrl { get; set; }
        public bool? EnableHmacValidation { get; set; }
        public string? WebhookSecret { get; set; }
        public bool? Auto_Accept { get; set; }
        public bool? Auto_Print { get; set; }
        public int? Heartbeat_Interval_Sec { get; set; }
        public int? Default_Prep_Minutes { get; set; }
        public string? Updated_By { get; set; }
    }

    /// <summary>
    /// A channel row with a numeric Channel_ID, a display name and the time it was last changed.
    /// </summary>
    public class DeliverectChannelDto
    {
        public long Channel_ID { get; set; }
        public string Channel_Name { get; set; } = string.Empty;
        public DateTime Updated_At { get; set; }
    }

    /// <summary>
    /// A flat row joining company, accounting, per-order charge and channel-link data for one
    /// outlet. It has two separate active flags, Company_Is_Active and Link_Is_Active, so either
    /// one can be false while the other is true. Updated_DateTime is nullable and stays null for a
    /// link that has never been updated.
    /// </summary>
    public class DeliverectOutletChannelLinkDto
    {
        public long Customer_ID { get; set; }
        public long Restaurant_ID { get; set; }
        public long Outlet_ID { get; set; }
        public long Link_ID { get; set; }
        public long Company_ID { get; set; }
        public string Company_Name { get; set; } = string.Empty;
        public long Receivables_Account { get; set; }
        public long Expenses_Account { get; set; }
        public decimal Per_Order_Percentage { get; set; }
        public decimal Per_Order_Fixed { get; set; }
        public decimal Per_Order_Minimum { get; set; }
        public long Channel_ID { get; set; }
        public string Deliverect_Channel_Name { get; set; } = string.Empty;
        public string Channel_Link_ID { get; set; } = string.Empty;
        public string Channel_Link_Name { get; set; } = string.Empty;
        public bool Company_Is_Active { get; set; }
        public bool Link_Is_Active { get; set; }
        public DateTime Created_DateTime { get; set; }
        public DateTime? Updated_DateTime { get; set; }
    }

    /// <summary>
    /// With DataAnnotations, [Required] on the two string properties rejects null and also empty or
    /// whitespace-only text, because AllowEmptyStrings is false by default. The string initializers
    /// only apply when the key is missing from the JSON; they do not get past validation.
    /// </summary>
    public class DeliverectOutletChannelLinkUpsertRequest
    {
        [Required]
        public long Company_ID { get; set; }

        [Required]
        public long Channel_ID { get; set; }

        [Required]
        public string Channel_Link_ID { get; set; } = string.Empty;

        [Required]
        public string Channel_Link_Name { get; set; } = string.Empty;

        /// <summary>
        /// When the request omits this flag, the new or updated link defaults to active.
        /// </summary>
        public bool Is_Active { get; set; } = true;
    }

    /// <summary>
    /// Links one restaurant fee (Fee_ID) to a platform fee key string. Unlike RestaurantFeeDto, the
    /// two fee names here are nullable, so a mapping row can come back without names.
    /// </summary>
    public class DeliverectFeeMappingDto
    {
        public long Customer_ID { get; set; }
        public long Restaurant_ID { get; set; }
        public long Outlet_ID { get; set; }
        public long Fee_ID { get; set; }
        public string? Fee_Name_PL { get; set; }
        public string? Fee_Name_SL { get; set; }
        public string Deliverect_Fee_Key { get; set; } = string.Empty;
        public bool isActive { get; set; }
        public DateTime Changed_Date { get; set; }
        public string Changed_By { get; set; } = string.Empty;
    }

    /// <summary>
    /// isActive defaults to true when omitted. Changed_By is optional and stays null unless the
    /// caller sends it.
    /// </summary>
    public class DeliverectFeeMappingUpsertRequest
    {
        public long Fee_ID { get; set; }
        public string Deliverect_Fee_Key { get; set; } = string.Empty;
        public bool isActive { get; set; } = true;
        public string? Changed_By { get; set; }
    }

    /// <summary>
    /// Each property is bound by JsonPropertyName to the key that appears in the webhook JSON, for
    /// example "_id" to Id. Keys in the JSON that have no matching property are ignored by default.
    /// </summary>
    public class DeliverectOrderWebhookPayload
    {
        [JsonPropertyName("_id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("_created")]
        public string? Created { get; set; }

        [JsonPropertyName("_updated")]
        public string? Updated { get; set; }

        [JsonPropertyName("location")]
        public string Location { get; set; } = string.Empty;

        [JsonPropertyName("account")]
        public string? Account { get; set; }

        [JsonPropertyName("channelOrderId")]
        public string? ChannelOrderId { get; set; }

        [JsonPropertyName("channelOrderDisplayId")]
        public string? ChannelOrderDisplayId { get; set; }

        /// <summary>
        /// Channel, Status and the amount fields below are non-nullable ints. If the JSON carries
        /// null or a non-numeric value for one of them, System.Text.Json throws a JsonException by
        /// default and the whole payload fails to deserialize.
        /// </summary>
        [JsonPropertyName("channel")]
        public int Channel { get; set; }

        [JsonPropertyName("channelLink")]
        public string? ChannelLink { get; set; }

        [JsonPropertyName("status")]
        public int Status { get; set; }

        /// <summary>
        /// When "orderType" is absent, the initializer keeps 2. An explicit value in the JSON
        /// replaces it.
        /// </summary>
        [JsonPropertyName("orderType")]
        public int OrderType { get; set; } = 2;

        [JsonPropertyName("table")]
        public string? Table { get; set; }

        [JsonPropertyName("pickupTime")]
        public string? PickupTime { get; set; }

        [JsonPropertyName("deliveryTime")]
        public string? DeliveryTime { get; set; }

        [JsonPropertyName("deliveryIsAsap")]
        public bool? DeliveryIsAsap { get; set; }

        [JsonPropertyName("note")]
        public string? Note { get; set; }

        /// <summary>
        /// An absent "items" key leaves an empty list rather than null. An explicit "items": null
        /// sets the property to null, so code that reads Items cannot assume it is non-null.
        /// </summary>
        [JsonPropertyName("items")]
        public List<DeliverectOrderItemDto> Items { get; set; } = new();

        [JsonPropertyName("customer")]
        public DeliverectOrderCustomerDto? Customer { get; set; }

        [JsonPropertyName("deliveryAddress")]
        public DeliverectOrderAddressDto? DeliveryAddress { get; set; }

        [JsonPropertyName("courier")]
        public DeliverectOrderCourierDto? Courier { get; set; }

        [JsonPropertyName("payment")]
        public DeliverectOrderPaymentDto? Payment { get; set; }

        /// <summary>
        /// The charge, fee, tip and discount fields are whole ints and cannot hold fractions
        /// directly. Any decimal amount has to be carried as a scaled integer, read together with
        /// DecimalDigits.
        /// </summary>
        [JsonPropertyName("serviceCharge")]
        public int ServiceCharge { get; set; }

        [JsonPropertyName("deliveryCost")]
        public int DeliveryCost { get; set; }

        [JsonPropertyName("bagFee")]
        public int BagFee { get; set; }

        [JsonPropertyName("smallOrderFee")]
        public int SmallOrderFee { get; set; }

        [JsonPropertyName("tip")]
        public int Tip { get; set; }

        [JsonPropertyName("driverTip")]
        public int DriverTip { get; set; }

        [JsonPropertyName("discountTotal")]
        public int DiscountTotal { get; set; }

        /// <summary>
        /// Keeps 2 when the key is absent from the payload.
        /// </summary>
        [JsonPropertyName("decimalDigits")]
        public int DecimalDigits { get; set; } = 2;

        [JsonPropertyName("orderIsAlreadyPaid")]
        public bool? OrderIsAlreadyPaid { get; set; }
    }

    /// <summary>
    /// The bill's totals are ints, read together with DecimalDigits just as in the order payload.
    /// All five lists start empty, so a bill JSON without discounts, surcharges, taxes, items or
    /// payments still yields non-null lists unless a key is explicitly null.
    /// </summary>
    public class DeliverectBillDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; } = string.Empty;

        [JsonPropertyName("lastUpdated")]
        public string LastUpdated { get; set; } = string.Empty;

        [JsonPropertyName("tableId")]
        public string? TableId { get; set; }

        [JsonPropertyName("closedAt")]
        public string? ClosedAt { get; set; }

        [JsonPropertyName("discountTotal")]
        public int DiscountTotal { get; set; }

        [JsonPropertyName("surchargesTotal")]
        public int SurchargesTotal { get; set; }

        [JsonPropertyName("taxTotal")]
        public int TaxTotal { get; set; }

        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("totalDue")]
        public int TotalDue { get; set; }

        [JsonPropertyName("decimalDigits")]
        public int DecimalDigits { get; set; } = 2;

        [JsonPropertyName("discounts")]
        public List<DeliverectBillNamedAmountDto> Discounts { get; set; } = new();

        [JsonPropertyName("surcharges")]
        public List<DeliverectBillNamedAmountDto> Surcharges { get; set; } = new();

        [JsonPropertyName("taxes")]
        public List<DeliverectBillNamedAmountDto> Taxes { get; set; } = new();

        [JsonPropertyName("items")]
        public List<DeliverectBillItemDto> Items { get; set; } = new();

        [JsonPropertyName("payments")]
        public List<DeliverectBillNamedAmountDto> Payments { get; set; } = new();
    }

    /// <summary>
    /// Both Amount and Percentage are present, and Calculation_Method is a free string, so this
    /// type does not itself fix which of the two applies. Tax_Percentage, Remarks, the
    /// tax-exemption fields and the Apply_On_* strings are nullable, while the other strings
    /// default to empty.
    /// </summary>
    public class RestaurantFeeDto
    {
        public long Fee_ID { get; set; }
        public long Customer_ID { get; set; }
        public long Restaurant_ID { get; set; }
        public string Fee_Name_PL { get; set; } = string.Empty;
        public string Fee_Name_SL { get; set; } = string.Empty;
        public string? Remarks { get; set; }
        public decimal Amount { get; set; }
        public decimal Percentage { get; set; }
        public string Calculation_Method { get; set; } = string.Empty;
        public bool Price_Includes_VAT { get; set; }
        public string Tax_Category { get; set; } = string.Empty;
        public bool Unique_Per_Order { get; set; }
        public string? Apply_On_Order_Types { get; set; }
        public string? Apply_On_Outlets { get; set; }
        public bool Auto_Apply { get; set; }
        public decimal? Tax_Percentage { get; set; }
        public string Tax_Rate_Source { get; set; } = string.Empty;
        public string? Tax_Exemption_Reason_Code { get; set; }
        public string? Tax_Exemption_Reason { get; set; }
        public long Account_ID { get; set; }
        public bool isActive { get; set; }
        public int Display_Order { get; set; }
        public DateTime Changed_Date { get; set; }
        public string Changed_By { get; set; } = string.Empty;
    }
}
