/*
 * Defines the JSON shapes for parts of the Deliverect payloads. The menu push uses products and
 * categories, the order webhook uses items, customer, address, courier and payment, and
 * pay-at-table bills use their own item and amount types. There are also location and table parts,
 * outbound store-status and snooze bodies, and a schema-provisioning result. JsonPropertyName
 * attributes bind the camel-case wire names to PascalCase properties. Properties marked
 * WhenWritingNull are left out of written JSON when null, while non-nullable ones and those
 * without the attribute are written every time. Order items nest recursively through SubItems, and
 * opening hours reuse DeliverectOpeningHourDto from the core DTOs namespace.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jasmine.Deliverect.Core.DTOs;

namespace JasmineLocalAPI.DTOs
{
    // -----------------------------------------------------------------------
    // Menu Push Payload parts (products and categories)
    // -----------------------------------------------------------------------

    /// <summary>
    /// One entry of the menu push: an item (ProductType 1), an add-on (2) or a modifier set (3).
    /// Prices are in cents and taxes in thousandths of a percent. Optional parts left null are not sent.
    /// </summary>
    public class DeliverectProductDto
    {
        /// <summary>
        /// Written as a plain JSON number; nothing here checks that the value is one of the three
        /// product types.
        /// </summary>
        [JsonPropertyName("productType")]
        public int ProductType { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null, and it carries no ignore condition, so the
        /// plu key is written even when unset.
        /// </summary>
        [JsonPropertyName("plu")]
        public string Plu { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Description { get; set; }

        /// <summary>
        /// Whole cents in an int, so 1250 stands for 12.50 and no rounding happens during
        /// serialization.
        /// </summary>
        [JsonPropertyName("price")]
        public int Price { get; set; }

        /// <summary>
        /// Thousandths of a percent, so 9000 means 9%; like the other two tax fields it is always
        /// written, as 0 when unset.
        /// </summary>
        [JsonPropertyName("deliveryTax")]
        public int DeliveryTax { get; set; }

        [JsonPropertyName("takeawayTax")]
        public int TakeawayTax { get; set; }

        [JsonPropertyName("eatInTax")]
        public int EatInTax { get; set; }

        /// <summary>
        /// Null drops the key entirely, whereas an empty list is still written as [].
        /// </summary>
        [JsonPropertyName("posCategoryIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? PosCategoryIds { get; set; }

        [JsonPropertyName("subProducts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? SubProducts { get; set; }

        [JsonPropertyName("productTags")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<int>? ProductTags { get; set; }

        [JsonPropertyName("imageUrl")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ImageUrl { get; set; }

        /// <summary>
        /// Nullable so an unknown value is left out instead of being sent as 0.
        /// </summary>
        [JsonPropertyName("calories")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Calories { get; set; }

        [JsonPropertyName("nutritionalInfo")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DeliverectNutritionalInfoDto? NutritionalInfo { get; set; }

        /// <summary>
        /// Min, Max and MultiMax are each omitted on their own when null, so any one can be sent
        /// without the others.
        /// </summary>
        [JsonPropertyName("min")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Min { get; set; }

        [JsonPropertyName("max")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Max { get; set; }

        [JsonPropertyName("multiMax")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MultiMax { get; set; }

        [JsonPropertyName("nameTranslations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? NameTranslations { get; set; }

        [JsonPropertyName("descriptionTranslations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? DescriptionTranslations { get; set; }

        /// <summary>
        /// Two-level string map; the whole key is dropped when null, but an empty inner dictionary
        /// is still written as {}.
        /// </summary>
        [JsonPropertyName("translations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }
    }

    /// <summary>
    /// None of these decimals carries a WhenWritingNull attribute, so unless the serializer options
    /// ignore nulls, an unset value is written as null inside the object.
    /// </summary>
    public class DeliverectNutritionalInfoDto
    {
        [JsonPropertyName("fat")]
        public decimal? Fat { get; set; }

        [JsonPropertyName("saturatedFat")]
        public decimal? SaturatedFat { get; set; }

        [JsonPropertyName("cholesterol")]
        public decimal? Cholesterol { get; set; }

        [JsonPropertyName("sodium")]
        public decimal? Sodium { get; set; }

        [JsonPropertyName("carbohydrates")]
        public decimal? Carbohydrates { get; set; }

        [JsonPropertyName("sugar")]
        public decimal? Sugar { get; set; }

        [JsonPropertyName("fiber")]
        public decimal? Fiber { get; set; }

        [JsonPropertyName("protein")]
        public decimal? Protein { get; set; }
    }

    public class DeliverectCategoryDto
    {
        [JsonPropertyName("posCategoryId")]
        public string PosCategoryId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Plain int, so a category with no order set is sent with 0.
        /// </summary>
        [JsonPropertyName("sortOrder")]
        public int SortOrder { get; set; }

        [JsonPropertyName("imageUrl")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ImageUrl { get; set; }

        [JsonPropertyName("nameTranslations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? NameTranslations { get; set; }

        [JsonPropertyName("translations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }
    }

    // -----------------------------------------------------------------------
    // Order Webhook parts (amounts in minor units, as the payload's DecimalDigits says)
    // -----------------------------------------------------------------------

    public class DeliverectOrderItemDto
    {
        /// <summary>
        /// Bound to the underscored _id key; it stays null when the payload has no such key.
        /// </summary>
        [JsonPropertyName("_id")]
        public string? Id { get; set; }

        [JsonPropertyName("plu")]
        public string Plu { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Minor units scaled by the payload's DecimalDigits, e.g. with DecimalDigits 2 a price of
        /// 1250 is 12.50.
        /// </summary>
        [JsonPropertyName("price")]
        public int Price { get; set; }

        /// <summary>
        /// Integer count, so a fractional quantity in the JSON fails to bind here.
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }

        [JsonPropertyName("remark")]
        public string? Remark { get; set; }

        /// <summary>
        /// Add-ons chosen for this line; each has its own PLU (MOD_ prefix for add-ons), price and quantity.
        /// </summary>
        [JsonPropertyName("subItems")]
        public List<DeliverectOrderItemDto>? SubItems { get; set; }
    }

    public class DeliverectOrderCustomerDto
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("phoneNumber")]
        public string? PhoneNumber { get; set; }

        /// <summary>
        /// Kept apart from PhoneNumber and not folded into EffectivePhoneNumber.
        /// </summary>
        [JsonPropertyName("phoneAccessCode")]
        public string? PhoneAccessCode { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        /// <summary>
        /// The phone number to store for the customer: PhoneNumber when it has text, else null.
        /// </summary>
        [JsonIgnore]
        public string? EffectivePhoneNumber => string.IsNullOrWhiteSpace(PhoneNumber) ? null : PhoneNumber;
    }

    /// <summary>
    /// Every part is a nullable string, so a partial address binds with the missing parts left
    /// null.
    /// </summary>
    public class DeliverectOrderAddressDto
    {
        [JsonPropertyName("street")]
        public string? Street { get; set; }

        [JsonPropertyName("area")]
        public string? Area { get; set; }

        [JsonPropertyName("city")]
        public string? City { get; set; }

        [JsonPropertyName("extraAddressInfo")]
        public string? ExtraAddressInfo { get; set; }
    }

    public class DeliverectOrderCourierDto
    {
        /// <summary>
        /// "restaurant" when the outlet delivers itself, else the channel delivers.
        /// </summary>
        [JsonPropertyName("deliveryBy")]
        public string? DeliveryBy { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("phone")]
        public string? Phone { get; set; }
    }

    public class DeliverectOrderPaymentDto
    {
        /// <summary>
        /// Amount, Due and Rebate are all minor-unit integers on the same DecimalDigits scale as
        /// item prices.
        /// </summary>
        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        [JsonPropertyName("due")]
        public int Due { get; set; }

        /// <summary>
        /// Read as a bare number; this type gives the numbers no names.
        /// </summary>
        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("rebate")]
        public int Rebate { get; set; }
    }

    // -----------------------------------------------------------------------
    // Pay-at-table Bill parts (amounts scaled by the bill's DecimalDigits)
    // -----------------------------------------------------------------------

    public class DeliverectBillItemDto
    {
        [JsonPropertyName("plu")]
        public string Plu { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Decimal, unlike the integer price, so a fractional quantity such as 0.5 binds.
        /// </summary>
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        [JsonPropertyName("price")]
        public int Price { get; set; }
    }

    public class DeliverectBillNamedAmountDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// An integer on the bill's DecimalDigits scale, e.g. 350 with DecimalDigits 2 is 3.50.
        /// </summary>
        [JsonPropertyName("total")]
        public int Total { get; set; }
    }

    // -----------------------------------------------------------------------
    // Location: opening hours, floors and tables, store-status webhook entries
    // -----------------------------------------------------------------------

    public class DeliverectLocationOpeningHoursItem
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so a payload without openingHours leaves it empty rather than
        /// null.
        /// </summary>
        [JsonPropertyName("openingHours")]
        public List<DeliverectOpeningHourDto> OpeningHours { get; set; } = new();

        [JsonPropertyName("triggerUpdate")]
        public bool TriggerUpdate { get; set; }
    }

    public class DeliverectFloorDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    public class DeliverectTableDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Holds a floor id as a string; nothing here checks that a matching floor exists.
        /// </summary>
        [JsonPropertyName("floorId")]
        public string FloorId { get; set; } = string.Empty;

        /// <summary>
        /// A long, so large seat counts bind without overflow.
        /// </summary>
        [JsonPropertyName("seats")]
        public long Seats { get; set; }
    }

    /// <summary>
    /// Has no members, so it is written as {} and reading any JSON object into it keeps none of
    /// that object's fields.
    /// </summary>
    public class DeliverectStoreStatusSyncUpdateItem
    {
    }

    // -----------------------------------------------------------------------
    // Outbound store-status and snooze payloads (fields left null are not sent)
    // -----------------------------------------------------------------------

    public class DeliverectStoreStatusPayload
    {
        /// <summary>
        /// Non-nullable, so isActive is written even when false.
        /// </summary>
        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; }

        [JsonPropertyName("preparationTimeDelay")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PreparationTimeDelay { get; set; }

        [JsonPropertyName("channelLinks")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? ChannelLinks { get; set; }

        /// <summary>
        /// A string, so the caller chooses the date-time text format; the key is dropped when null.
        /// </summary>
        [JsonPropertyName("disableAt")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DisableAt { get; set; }
    }

    public class DeliverectSnoozePayload
    {
        [JsonPropertyName("account")]
        public string Account { get; set; } = string.Empty;

        [JsonPropertyName("location")]
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty and has no ignore condition, so an unset list goes out as [] rather than
        /// being dropped.
        /// </summary>
        [JsonPropertyName("plus")]
        public List<string> Plus { get; set; } = new();

        /// <summary>
        /// SnoozeStart and SnoozeEnd are each left out when null, so either end of the window can
        /// be sent alone.
        /// </summary>
        [JsonPropertyName("snoozeStart")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SnoozeStart { get; set; }

        [JsonPropertyName("snoozeEnd")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SnoozeEnd { get; set; }
    }

    // -----------------------------------------------------------------------
    // Schema provisioning
    // -----------------------------------------------------------------------

    public class DeliverectEnsureSchemaResponse
    {
        /// <summary>
        /// These properties have no JsonPropertyName, so their wire names follow the naming policy
        /// of whatever serializer options write the response.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// All four lists start empty, so callers can add names without null checks and an
        /// untouched list is written as [].
        /// </summary>
        public List<string> TablesChecked { get; set; } = new();
        public List<string> TablesCreated { get; set; } = new();
        public List<string> ViewsChecked { get; set; } = new();
        public List<string> ViewsCreated { get; set; } = new();
        public bool SettingsInitialized { get; set; }
        /// <summary>
        /// Both counts default to 0 when nothing was upserted.
        /// </summary>
        public int ChannelsUpserted { get; set; }
        public int ChannelLinksUpserted { get; set; }
    }
}
