/*
 * Models for the schema-setup result, the integration settings, the channel catalogue, outlet
 * channel links and restaurant fees. Every property carries an explicit JSON name, mostly the
 * property name with its first letter lower-cased and its underscores kept (Customer_ID becomes
 * "customer_ID"), so the wire names do not depend on serializer options. Each read model has a
 * narrower companion for writes: the settings update model and the link upsert model leave out
 * identity and timestamp fields, and the settings update model makes every field nullable.
 * Defaults set by property initializers survive deserialization whenever the JSON omits that
 * property.
 */
using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Report from a schema check-and-create run; it has no logic of its own.
/// </summary>
public class DeliverectEnsureSchemaResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("settingsInitialized")]
    public bool SettingsInitialized { get; set; }

    /// <summary>
    /// Counts of channel and channel-link rows upserted, separate from the table and view lists
    /// below.
    /// </summary>
    [JsonPropertyName("channelsUpserted")]
    public int ChannelsUpserted { get; set; }
    [JsonPropertyName("channelLinksUpserted")]
    public int ChannelLinksUpserted { get; set; }

    /// <summary>
    /// The checked and created lists are kept apart, so a name can appear in the checked list
    /// without appearing in the created one; each list starts empty.
    /// </summary>
    [JsonPropertyName("tablesChecked")]
    public List<string> TablesChecked { get; set; } = new();

    [JsonPropertyName("tablesCreated")]
    public List<string> TablesCreated { get; set; } = new();

    [JsonPropertyName("viewsChecked")]
    public List<string> ViewsChecked { get; set; } = new();

    [JsonPropertyName("viewsCreated")]
    public List<string> ViewsCreated { get; set; } = new();

    /// <summary>
    /// Set to UTC time when the object is constructed, and replaced only if the JSON carries a
    /// timestamp.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

// ==========================================
// DELIVERECT MAPPED MODELS
// ==========================================

public class DeliverectSettingsModel
{
    /// <summary>
    /// Customer, restaurant and outlet IDs together identify the settings row; the update model has
    /// none of them.
    /// </summary>
    [JsonPropertyName("customer_ID")]
    public long Customer_ID { get; set; }

    [JsonPropertyName("restaurant_ID")]
    public long Restaurant_ID { get; set; }

    [JsonPropertyName("outlet_ID")]
    public long Outlet_ID { get; set; }

    [JsonPropertyName("client_ID")]
    public string Client_ID { get; set; } = string.Empty;

    [JsonPropertyName("client_Secret")]
    public string Client_Secret { get; set; } = string.Empty;

    [JsonPropertyName("account_ID")]
    public string Account_ID { get; set; } = string.Empty;

    [JsonPropertyName("location_ID")]
    public string Location_ID { get; set; } = string.Empty;

    [JsonPropertyName("jasmine_Location_ID")]
    public string Jasmine_Location_ID { get; set; } = string.Empty;

    /// <summary>
    /// With no initializer, a missing value reads as false, so the integration starts disabled.
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("useProductionAPI")]
    public bool UseProductionAPI { get; set; }

    [JsonPropertyName("publicWebhookLocalUrl")]
    public string? PublicWebhookLocalUrl { get; set; }

    [JsonPropertyName("enableHmacValidation")]
    public bool EnableHmacValidation { get; set; }

    [JsonPropertyName("webhookSecret")]
    public string? WebhookSecret { get; set; }

    [JsonPropertyName("auto_Accept")]
    public bool Auto_Accept { get; set; }

    [JsonPropertyName("auto_Print")]
    public bool Auto_Print { get; set; }

    /// <summary>
    /// The initializers give 60 seconds and 15 minutes when these fields are unset or absent from
    /// the JSON.
    /// </summary>
    [JsonPropertyName("heartbeat_Interval_Sec")]
    public int Heartbeat_Interval_Sec { get; set; } = 60;

    [JsonPropertyName("default_Prep_Minutes")]
    public int Default_Prep_Minutes { get; set; } = 15;

    /// <summary>
    /// Created_DateTime is always present, whereas Updated_DateTime and Updated_By are null until a
    /// value is stored.
    /// </summary>
    [JsonPropertyName("created_DateTime")]
    public DateTime Created_DateTime { get; set; }

    [JsonPropertyName("updated_DateTime")]
    public DateTime? Updated_DateTime { get; set; }

    [JsonPropertyName("updated_By")]
    public string? Updated_By { get; set; }
}

/// <summary>
/// Every field is nullable, so each boolean has three states (null, true, false) and each string
/// can be left out; the update model has no identity or timestamp fields.
/// </summary>
public class DeliverectSettingsUpdateModel
{
    [JsonPropertyName("isEnabled")]
    public bool? IsEnabled { get; set; }

    [JsonPropertyName("client_ID")]
    public string? Client_ID { get; set; }

    [JsonPropertyName("client_Secret")]
    public string? Client_Secret { get; set; }

    [JsonPropertyName("account_ID")]
    public string? Account_ID { get; set; }

    [JsonPropertyName("location_ID")]
    public string? Location_ID { get; set; }

    [JsonPropertyName("jasmine_Location_ID")]
    public string? Jasmine_Location_ID { get; set; }

    [JsonPropertyName("useProductionAPI")]
    public bool? UseProductionAPI { get; set; }

    [JsonPropertyName("publicWebhookLocalUrl")]
    public string? PublicWebhookLocalUrl { get; set; }

    [JsonPropertyName("enableHmacValidation")]
    public bool? EnableHmacValidation { get; set; }

    [JsonPropertyName("webhookSecret")]
    public string? WebhookSecret { get; set; }

    [JsonPropertyName("auto_Accept")]
    public bool? Auto_Accept { get; set; }

    [JsonPropertyName("auto_Print")]
    public bool? Auto_Print { get; set; }

    /// <summary>
    /// These are int? with no initializer, unlike the settings model, so an omitted value stays
    /// null instead of becoming 60 or 15.
    /// </summary>
    [JsonPropertyName("heartbeat_Interval_Sec")]
    public int? Heartbeat_Interval_Sec { get; set; }

    [JsonPropertyName("default_Prep_Minutes")]
    public int? Default_Prep_Minutes { get; set; }

    [JsonPropertyName("updated_By")]
    public string? Updated_By { get; set; }
}

/// <summary>
/// One entry of the channel catalogue, keyed by a numeric Channel_ID.
/// </summary>
public class DeliverectChannelModel
{
    [JsonPropertyName("channel_ID")]
    public long Channel_ID { get; set; }

    [JsonPropertyName("channel_Name")]
    public string Channel_Name { get; set; } = string.Empty;

    [JsonPropertyName("updated_At")]
    public DateTime Updated_At { get; set; }
}

/// <summary>
/// A flattened row that joins company data (name, accounts, per-order charges) with its channel and
/// link data. The link's own numeric Link_ID and the string Channel_Link_ID are separate fields.
/// </summary>
public class DeliverectOutletChannelLinkModel
{
    [JsonPropertyName("customer_ID")]
    public long Customer_ID { get; set; }

    [JsonPropertyName("restaurant_ID")]
    public long Restaurant_ID { get; set; }

    [JsonPropertyName("outlet_ID")]
    public long Outlet_ID { get; set; }

    [JsonPropertyName("link_ID")]
    public long Link_ID { get; set; }

    [JsonPropertyName("company_ID")]
    public long Company_ID { get; set; }

    [JsonPropertyName("company_Name")]
    public string Company_Name { get; set; } = string.Empty;

    /// <summary>
    /// Company_Is_Active and Link_Is_Active are separate flags, so a link can be active while its
    /// company is not, or the other way round.
    /// </summary>
    [JsonPropertyName("company_Is_Active")]
    public bool Company_Is_Active { get; set; }

    [JsonPropertyName("receivables_Account")]
    public long Receivables_Account { get; set; }

    [JsonPropertyName("expenses_Account")]
    public long Expenses_Account { get; set; }

    [JsonPropertyName("per_Order_Percentage")]
    public decimal Per_Order_Percentage { get; set; }

    [JsonPropertyName("per_Order_Fixed")]
    public decimal Per_Order_Fixed { get; set; }

    [JsonPropertyName("per_Order_Minimum")]
    public decimal Per_Order_Minimum { get; set; }

    [JsonPropertyName("channel_ID")]
    public long Channel_ID { get; set; }

    [JsonPropertyName("deliverect_Channel_Name")]
    public string Deliverect_Channel_Name { get; set; } = string.Empty;

    [JsonPropertyName("channel_Link_ID")]
    public string Channel_Link_ID { get; set; } = string.Empty;

    [JsonPropertyName("channel_Link_Name")]
    public string Channel_Link_Name { get; set; } = string.Empty;

    [JsonPropertyName("link_Is_Active")]
    public bool Link_Is_Active { get; set; }

    [JsonPropertyName("created_DateTime")]
    public DateTime Created_DateTime { get; set; }

    [JsonPropertyName("updated_DateTime")]
    public DateTime? Updated_DateTime { get; set; }
}

/// <summary>
/// Write shape for a link: it names only the company, the channel and the link identity and name,
/// with no outlet IDs or timestamps.
/// </summary>
public class DeliverectOutletChannelLinkUpsertModel
{
    [JsonPropertyName("company_ID")]
    public long Company_ID { get; set; }

    [JsonPropertyName("channel_ID")]
    public long Channel_ID { get; set; }

    [JsonPropertyName("channel_Link_ID")]
    public string Channel_Link_ID { get; set; } = string.Empty;

    [JsonPropertyName("channel_Link_Name")]
    public string Channel_Link_Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so an upsert that omits is_Active creates or keeps an active link.
    /// </summary>
    [JsonPropertyName("is_Active")]
    public bool Is_Active { get; set; } = true;
}

/// <summary>
/// Calculation_Method, Discount_Basis, Tax_Category and Tax_Rate_Source are free strings with no
/// enum or validation here; Amount and Percentage are both always present, whichever method
/// applies.
/// </summary>
public class RestaurantFeeModel
{
    [JsonPropertyName("fee_ID")]
    public long Fee_ID { get; set; }

    [JsonPropertyName("customer_ID")]
    public long Customer_ID { get; set; }

    [JsonPropertyName("restaurant_ID")]
    public long Restaurant_ID { get; set; }

    [JsonPropertyName("fee_Name_PL")]
    public string Fee_Name_PL { get; set; } = string.Empty;

    [JsonPropertyName("fee_Name_SL")]
    public string Fee_Name_SL { get; set; } = string.Empty;

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }

    [JsonPropertyName("calculation_Method")]
    public string Calculation_Method { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("percentage")]
    public decimal Percentage { get; set; }

    [JsonPropertyName("include_Delivery_In_Base")]
    public bool Include_Delivery_In_Base { get; set; }

    [JsonPropertyName("base_Includes_VAT")]
    public bool Base_Includes_VAT { get; set; }

    [JsonPropertyName("price_Includes_VAT")]
    public bool Price_Includes_VAT { get; set; }

    [JsonPropertyName("discount_Basis")]
    public string Discount_Basis { get; set; } = string.Empty;

    [JsonPropertyName("tax_Category")]
    public string Tax_Category { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike Amount and Percentage, so a missing tax rate stays null rather than zero.
    /// </summary>
    [JsonPropertyName("tax_Percentage")]
    public decimal? Tax_Percentage { get; set; }

    [JsonPropertyName("tax_Rate_Source")]
    public string Tax_Rate_Source { get; set; } = string.Empty;

    [JsonPropertyName("account_ID")]
    public long Account_ID { get; set; }

    /// <summary>
    /// The lower-case property name matches its JSON name "isActive"; it has no initializer, so a
    /// missing value means inactive.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool isActive { get; set; }

    /// <summary>
    /// Display_Order is a plain int, with no uniqueness or range enforced here.
    /// </summary>
    [JsonPropertyName("display_Order")]
    public int Display_Order { get; set; }

    [JsonPropertyName("changed_Date")]
    public DateTime Changed_Date { get; set; }

    [JsonPropertyName("changed_By")]
    public string Changed_By { get; set; } = string.Empty;
}
