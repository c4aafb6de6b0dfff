using System;

// Namespace for DTO (data-transfer-object) classes
namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Most delivery, payment and discount fields are nullable, so null means "not supplied by this
    /// producer", not zero. The consumer must not add them as 0 without checking.
    /// </summary>
    public class OrderMasterDto
    {
        public long Master_ID { get; set; }
        public long Order_Seq { get; set; }
        public DateTime Open_DateTime { get; set; }
        public DateTime? Close_DateTime { get; set; }
        public long Order_Kind { get; set; }

        public string Order_Kind_Desc_PL { get; set; } = string.Empty;  // optional DB mapping may inject dynamically
        public string Order_Kind_Desc_SL { get; set; } = string.Empty;  // optional DB mapping may inject dynamically

        public string? Cashier_Name { get; set; }
        public string? Order_Upper_Line { get; set; }
        public string? Order_Downer_Line { get; set; }
        public string? Master_Remarks { get; set; }
        public int Order_ItemsQty { get; set; }
        public decimal Value_Grand { get; set; }
        public decimal Value_Net { get; set; }

        public decimal Value_With_Tips { get; set; }
        public int Payments_Count { get; set; }
        public decimal Payments_Value { get; set; }

        public string? DT_ID { get; set; }

        // Inbuilt POS business (vs 'Non_Inbuilt' = aggregator orders)
        public string? Order_Origin { get; set; } = string.Empty;

        public string? Waiter_Name { get; set; } = string.Empty;

        public string? Kitchen_Status { get; set; } = string.Empty;

        public string? Working_Date { get; set; }

        // ---- Delivery-platform additive fields ----
        // Nullable so every existing producer can leave them unset.
        public string? DC_Customer_Name { get; set; }
        public string? DC_Customer_Mobile { get; set; }
        public string? DC_Customer_Email { get; set; }
        public string? Order_PayOption { get; set; }
        public string? Integrator_Name { get; set; }
        public string? Integrator_Order_ID { get; set; }
        public int? Platform_Channel_ID { get; set; }
        public string? Channel_Order_ID { get; set; }
        public string? Channel_Order_Display_ID { get; set; }
        public string? Pickup_Time { get; set; }
        public string? Delivery_Time { get; set; }
        public bool? Delivery_Is_Asap { get; set; }
        public string? Courier_Delivery_By { get; set; }
        public string? Courier_Name { get; set; }
        public string? Courier_Phone { get; set; }
        public string? Customer_Access_Code { get; set; }
        public string? Address_Street { get; set; }
        public string? Address_Area { get; set; }
        public string? Address_City { get; set; }
        public string? Address_Notes { get; set; }
        public decimal? Bag_Fee { get; set; }
        public decimal? Service_Charge { get; set; }
        public decimal? Driver_Tip { get; set; }
        public string? Order_Notes { get; set; }
        public decimal? Delivery_Charges { get; set; }
        public decimal? Order_Tips { get; set; }
        public bool? Order_Is_Already_Paid { get; set; }
        public decimal? Payment_Amount { get; set; }
        public decimal? Payment_Due { get; set; }
        public int? Payment_Type { get; set; }
        public decimal? Payment_Rebate { get; set; }
        /// <summary>
        /// Restaurant_Must_Collect and Collect_Amount are non-nullable, so an unset order reads
        /// false and 0 rather than "unknown".
        /// </summary>
        public bool Restaurant_Must_Collect { get; set; }
        public decimal Collect_Amount { get; set; }
        public string? Driver_Name { get; set; }

        /// <summary>
        /// Channel_Update_Pending defaults to false when a producer does not set it.
        /// </summary>
        public bool Channel_Update_Pending { get; set; }

        // Orders sent to the printer by this store only (Print_Button_Clicked
        // = 1) that still carry Is_Company_Selected = 0 — i.e. printed before a legal
        // business was ever chosen for them. Only moves off 0 when someone picks a company
        // from History's 'Company not yet recorded' tab (UpdateOrderCompanySelected-
        // Async), which flips this same flag straight back. Exists so Android can show a
        // "needs your attention" list narrower than the whole value_only tab (which has no
        // Print_Button_Clicked filter at all, and wouldn't exclude unprinted draft/hold
        // orders or orders that another store already printed and moved on from). Driven
        // by Master_Ext, the same left-joined table Is_Company_Selected already comes from.
        public bool Company_Selection_Required { get; set; }

        /// <summary>
        /// Discount and Discount_Amount are separate values; this type does not enforce any
        /// relation between them or Value_After_Discount.
        /// </summary>
        public decimal? Discount { get; set; }
        public decimal? Discount_Amount { get; set; }
        public string? Discount_Remarks { get; set; }
        public decimal? Value_After_Discount { get; set; }
        public decimal? Value_With_Delivery_Charges { get; set; }
        public decimal? Tax_VAT { get; set; }
        public decimal? Order_Selective_TAX { get; set; }
        public decimal? Customer_Cash { get; set; }
        public decimal? Customer_Change { get; set; }
        public decimal? Tentative_Cost { get; set; }
        public decimal? Small_Order_Fee { get; set; }
        public decimal? Delivery_Cost { get; set; }
        public decimal? Customer_Tip { get; set; }
        public decimal? Value_ExtraFees { get; set; }
        /// <summary>
        /// Extra_Fees_Json is raw JSON text, passed through as-is; any parsing happens in the
        /// consumer.
        /// </summary>
        public string? Extra_Fees_Json { get; set; }

        /// <summary>
        /// Financial_Status and Payments_Status are never null and default to empty text, so
        /// consumers should treat "" as "not reported".
        /// </summary>
        public string Financial_Status { get; set; } = string.Empty;

        // Single payment-status descriptor, DB-driven.
        public string Payments_Status { get; set; } = string.Empty;
    }
}
