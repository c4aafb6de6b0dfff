/*
 * Data-transfer shapes for the Deliverect integration: a menu push payload, and request/response
 * pairs for an on-demand menu sync, a connection test and a POS heartbeat. The menu push classes
 * pin their JSON key names with attributes. The other classes carry no such attributes, so their
 * wire names follow the property names and whatever serializer naming policy is in effect.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace JasmineLocalAPI.DTOs
{
    // -----------------------------------------------------------------------
    // Menu Push Payload
    // -----------------------------------------------------------------------

    public class DeliverectMenuPayload
    {
        /// <summary>
        /// JsonPropertyName fixes the key as written, regardless of any serializer naming policy.
        /// </summary>
        [JsonPropertyName("accountId")]
        public string AccountId { get; set; } = string.Empty;

        [JsonPropertyName("locationId")]
        public string LocationId { get; set; } = string.Empty;

        /// <summary>
        /// A payload that omits this key keeps the initialized empty list, so readers can iterate
        /// without a null check.
        /// </summary>
        [JsonPropertyName("products")]
        public List<DeliverectProductDto> Products { get; set; } = new();

        [JsonPropertyName("categories")]
        public List<DeliverectCategoryDto> Categories { get; set; } = new();
    }

    // -----------------------------------------------------------------------
    // Sync Menu On-Demand
    // -----------------------------------------------------------------------

    public class DeliverectSyncMenuRequest
    {
        /// <summary>
        /// Nullable, so an omitted menu ID can be told apart from a zero ID.
        /// </summary>
        public long? Menu_ID { get; set; }
        /// <summary>
        /// Defaults to true when the request does not include the flag.
        /// </summary>
        public bool SyncPromotionalPrices { get; set; } = true;
    }

    public class DeliverectSyncMenuResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Paired with the nullable Menu_ID in the request, this carries the menu ID that was
        /// actually synced.
        /// </summary>
        public long Effective_Menu_ID { get; set; }
        public int Categories_Count { get; set; }
        public int Products_Count { get; set; }
        public int Modifier_Groups_Count { get; set; }
        public int Modifiers_Count { get; set; }
        public string? Sync_Job_ID { get; set; }
        /// <summary>
        /// The timestamp is taken in UTC when the response object is constructed, not when it is
        /// serialized.
        /// </summary>
        public DateTime Executed_At { get; set; } = DateTime.UtcNow;
    }

    // -----------------------------------------------------------------------
    // Test Connection
    // -----------------------------------------------------------------------

    public class DeliverectTestConnectionRequest
    {
        /// <summary>
        /// Both IDs are nullable, so a caller can omit them.
        /// </summary>
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
    }

    public class DeliverectTestConnectionResponse
    {
        public bool Success { get; set; }
        public string Environment { get; set; } = string.Empty;
        public string Account_ID { get; set; } = string.Empty;
        /// <summary>
        /// Stays null when no token expiry is set.
        /// </summary>
        public DateTime? Token_Expires_At { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    // -----------------------------------------------------------------------
    // POS Heartbeat
    // -----------------------------------------------------------------------

    public class DeliverectPosHeartbeatRequest
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }

        /// <summary>
        /// The initializer means an omitted Status stays "online" and passes validation. An
        /// explicit null or empty string fails, because Required rejects empty strings by default.
        /// </summary>
        [Required]
        public string Status { get; set; } = "online";
    }

    public class DeliverectPosHeartbeatResponse
    {
        public bool Success { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// True when Deliverect accepted the readiness status.
        /// </summary>
        public bool Recorded { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
