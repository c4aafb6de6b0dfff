/*
 * Read models for a table's bill and for the dining-table list. TableBillLookupResponse pairs a
 * message and a HasActiveOrder flag with an optional TableBillDto. The bill nests its item lines
 * and payments as lists that start empty. ReceiptLineDto is a compact receipt line, and
 * DinnerTableDto describes one table within a section.
 */
namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// As a positional record, it has init-only properties and value equality over all four fields.
    /// </summary>
    public sealed record ReceiptLineDto(string Item_Name_PL, string Item_Name_SL, int Quantity, decimal Amount);

    public class TableBillLookupResponse
    {
        public string Message { get; set; } = string.Empty;
        public bool HasActiveOrder { get; set; }
        /// <summary>
        /// Nullable, so a response can carry only a message and the flag, with no bill.
        /// </summary>
        public TableBillDto? Bill { get; set; }
    }

    public class TableBillDto
    {
        public string Bill_ID { get; set; } = string.Empty;
        public long Outlet_ID { get; set; }
        public long Master_ID { get; set; }
        public long Order_Seq { get; set; }
        public string Financial_Status { get; set; } = string.Empty;
        public string Kitchen_Status { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the SAR code with a minor unit of 2, which means amounts carry two decimal
        /// places; for example, 12.5 is written as 12.50.
        /// </summary>
        public string Currency_Symbol { get; set; } = "SAR";
        public int Currency_Minor_Unit { get; set; } = 2;
        /// <summary>
        /// This is long? here but string? on CreateOrderMasterRequest and long on DinnerTableDto,
        /// so the shapes do not share one type for it.
        /// </summary>
        public long? DT_ID { get; set; }
        public string? Table_Name { get; set; }
        public DateTime Open_DateTime { get; set; }
        public DateTime? Close_DateTime { get; set; }
        public decimal Value_Gross { get; set; }
        public decimal Discount_Amount { get; set; }
        public string? Discount_Remarks { get; set; }
        public decimal Service_Charge { get; set; }
        public decimal Tax_VAT { get; set; }
        public decimal Value_Net { get; set; }
        public decimal Paid_Amount { get; set; }
        public decimal Total_Due { get; set; }
        public List<TableBillItemDto> Items { get; set; } = new();
        public List<TableBillPaymentDto> Payments { get; set; } = new();
    }

    public class TableBillItemDto
    {
        public long Detail_ID { get; set; }
        public long Item_ID { get; set; }
        public string Item_Name_PL { get; set; } = string.Empty;
        public string Item_Name_SL { get; set; } = string.Empty;
        public string? AddOns_Names_PL { get; set; }
        public string? AddOns_Names_SL { get; set; }
        public string? Remarks { get; set; }
        /// <summary>
        /// Quantity is decimal here, while ReceiptLineDto takes an int.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal Unit_Price { get; set; }
        public decimal Line_Total { get; set; }
    }

    public class TableBillPaymentDto
    {
        public long Payment_ID { get; set; }
        public string Pay_Option { get; set; } = string.Empty;
        public string Account_Name { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? Cashier_Name { get; set; }
    }

    public class DinnerTableDto
    {
        public long DT_ID { get; set; }
        public long Section_ID { get; set; }
        public string DT_Name { get; set; } = string.Empty;
        public string Section_Name { get; set; } = string.Empty;
        public int DT_Seats { get; set; }
        /// <summary>
        /// IsActive and IsOccupied are independent flags, so a table can be reported as both
        /// inactive and occupied.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsOccupied { get; set; }
    }
}
