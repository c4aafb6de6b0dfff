/*
 * Request and response shapes for the in-house menu ordering flow, plus small server time and
 * health replies. A submit request carries line items, each with add-on IDs. Submit and
 * acknowledge responses return the order's Guid along with Master_ID, Order_Seq and Value_Net.
 * Pending-order rows and settings use initializers so that unset text fields are empty strings and
 * the flags start from fixed defaults.
 */
using JasmineLocalAPI.DTOs;
using System.ComponentModel.DataAnnotations;

namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Returns the same moment in two forms: Unix seconds or milliseconds as a long, and a UTC text
    /// string.
    /// </summary>
    public class ServerTimeDto
    {
        public long Server_Time_Unix { get; set; }
        public string Server_Time_UTC { get; set; } = string.Empty;
    }

    public class ServerHealthDto
    {
        /// <summary>
        /// These strings start as "Healthy" and "Connected", so a reply reports them unless code
        /// sets other values. DatabaseName stays null when not filled.
        /// </summary>
        public string Status { get; set; } = "Healthy";
        public string Database { get; set; } = "Connected";
        public DateTime ServerTime { get; set; }
        public string? DatabaseName { get; set; }
    }

    public class JasmineMenuOrderItemInput
    {
        public long Item_ID { get; set; }
        /// <summary>
        /// Qty defaults to 1 when the item JSON omits it. AddOn_IDs starts as an empty list, so an
        /// item without add-ons needs no key.
        /// </summary>
        public int Qty { get; set; } = 1;
        public List<long> AddOn_IDs { get; set; } = new();
        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Customer, restaurant and outlet IDs are nullable, so a request may leave them out.
    /// [Required] rejects a null, empty or whitespace Table_Session_Token, but on Items it only
    /// rejects null, so an empty list still passes the attribute.
    /// </summary>
    public class JasmineMenuSubmitOrderRequest
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }

        [Required]
        public Guid Order_Guid { get; set; }

        [Required]
        public long DT_ID { get; set; }

        [Required]
        public string Table_Session_Token { get; set; } = string.Empty;

        public string? Order_Number { get; set; }
        public bool Is_Paid { get; set; } = false;
        public string? Payment_Provider { get; set; }
        public string? Payment_Reference { get; set; }
        public string? Customer_Name { get; set; }
        public string? Customer_Phone { get; set; }
        public string? Customer_Email { get; set; }
        public string? Master_Remarks { get; set; }
        public decimal Order_Tips { get; set; } = 0m;

        [Required]
        public List<JasmineMenuOrderItemInput> Items { get; set; } = new();
    }

    /// <summary>
    /// Status starts as "OK" and Action as "Buffered", so a response keeps those values unless code
    /// overwrites them.
    /// </summary>
    public class JasmineMenuSubmitOrderResponse
    {
        public string Status { get; set; } = "OK";
        public string Action { get; set; } = "Buffered";
        public string Message { get; set; } = string.Empty;

        public Guid Order_Guid { get; set; }
        public long Master_ID { get; set; }
        public long Order_Seq { get; set; }
        public decimal Value_Net { get; set; }
    }

    public class JasmineMenuPendingOrderDto
    {
        public Guid Order_Guid { get; set; }
        public string Order_Number { get; set; } = string.Empty;
        public string Table_Name { get; set; } = string.Empty;
        public string Section_Name { get; set; } = string.Empty;
        public string Table_Session_Token { get; set; } = string.Empty;
        public string Customer_Name { get; set; } = string.Empty;
        public string Customer_Phone { get; set; } = string.Empty;
        public string Customer_Email { get; set; } = string.Empty;
        public string Master_Remarks { get; set; } = string.Empty;
        public string Payment_Provider { get; set; } = string.Empty;
        public string Payment_Reference { get; set; } = string.Empty;
        public long DT_ID { get; set; }
        /// <summary>
        /// Status starts as "Pending". Every text field defaults to an empty string, so none is
        /// null unless it is explicitly set that way.
        /// </summary>
        public string Status { get; set; } = "Pending";
        public bool Is_Paid { get; set; }
        public decimal Total_Amount { get; set; }
        public DateTime Created_DateTime { get; set; }
        public List<OrderItemDto> Items { get; set; } = new();
    }

    public class JasmineMenuAcknowledgeRequest
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }

        [Required]
        public Guid Order_Guid { get; set; }

        public string? User_Name { get; set; }
        public string? Reject_Reason { get; set; }
    }

    public class JasmineMenuAcknowledgeResponse
    {
        public string Status { get; set; } = "OK";
        public string Action { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public Guid Order_Guid { get; set; }
        public long Master_ID { get; set; }
        public long Order_Seq { get; set; }
        public decimal Value_Net { get; set; }
    }

    /// <summary>
    /// With these defaults, paid orders auto-acknowledge and auto-print, while unpaid orders,
    /// auto-close and pay-at-table are off. AR_Account_ID defaults to 0.
    /// </summary>
    public class JasmineMenuSettingsDto
    {
        public bool IsEnabled { get; set; } = true;
        public bool Allow_Pay_At_Table { get; set; } = false;
        public bool Auto_Acknowledge_Unpaid { get; set; } = false;
        public bool Auto_Acknowledge_Paid { get; set; } = true;
        public bool Auto_Close_Paid { get; set; } = false;
        public bool Auto_Print { get; set; } = true;
        public bool Release_Table_On_Auto_Close { get; set; } = false;
        public long AR_Account_ID { get; set; }
        public string AR_Account_Name { get; set; } = "Online Payment";
        public string? Updated_By { get; set; }
    }
}
