/*
 * Records and reads a per-order history of status changes in the SQL Server table
 * DeliverectOrdersTracker. LogTransitionAsync opens its own connection from
 * AppConfig.POSConnString and hands the row to WriteTransitionAsync, turning any exception into a
 * debug print. Callers that already hold a connection and transaction can call
 * WriteTransitionAsync directly, so the tracker row commits or rolls back with their own work.
 * GetAuditTrailAsync reads every row for one customer, restaurant, outlet and master id back as
 * DeliverectTrackerEntryDto objects in time order. ResolveStatusDescription supplies the text
 * stored beside each numeric status.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// ResolveStatusDescription names only six codes (10, 20, 50, 70, 90, 110); any other value,
    /// such as 30, gives "Status 30" instead of failing, so the stored description is never null.
    /// </summary>
    public static class DeliverectTrackerHelper
    {
        /// <summary>
        /// Maps Deliverect numeric OrderStatus to a readable string.
        /// </summary>
        public static string ResolveStatusDescription(int status) => status switch
        {
            10 => "New / Received",
            20 => "Accepted",
            50 => "Preparing / In Kitchen",
            70 => "Ready for Pickup",
            90 => "Finalized / Picked Up",
            110 => "Cancelled / Rejected",
            _ => $"Status {status}"
        };

        /// <summary>
        /// Inserts a new status transition record into the Deliverect tracker table.
        /// Runs on its own connection so a tracker failure never breaks the caller.
        /// </summary>
        public static async Task LogTransitionAsync(
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            long orderSeq,
            string deliverectOrderId,
            int newStatus,
            string actionSource,
            string? actionBy = null,
            int? previousStatus = null,
            string? channelOrderDisplayId = null,
            string? channelName = null,
            string? reason = null,
            int? prepTimeMinutes = null,
            string? receiptId = null,
            string? rawPayload = null)
        {
            // The try wraps opening the connection as well as the insert, so a bad connection
            // string, an unreachable server or a rejected row all end in a debug print and the
            // task completes normally; the caller cannot tell whether the row was written.
            try
            {
                using var connection = new SqlConnection(AppConfig.POSConnString);
                await connection.OpenAsync();

                // Passing null as the transaction makes the insert commit on its own, and leaving
                // queue at its default false keeps Notify_After_Utc NULL for rows written this
                // way.
                await WriteTransitionAsync(connection, null, customerId, restaurantId, outletId, masterId, orderSeq,
                    deliverectOrderId, newStatus, actionSource, actionBy, previousStatus,
                    channelOrderDisplayId, channelName, reason, prepTimeMinutes, receiptId, rawPayload);
            }
            catch (Exception ex)
            {
                // Only the exception message is printed; the stack trace is not kept.
                DebugHelper.Print("Failed to write Deliverect tracker entry for {0}: {1}", masterId, ex.Message);
            }
        }

        /// <summary>
        /// Low-level helper that writes one tracker row using a caller-supplied connection/transaction.
        /// </summary>
        internal static async Task WriteTransitionAsync(
            SqlConnection connection,
            SqlTransaction? transaction,
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            long orderSeq,
            string deliverectOrderId,
            int newStatus,
            string actionSource,
            string? actionBy = null,
            int? previousStatus = null,
            string? channelOrderDisplayId = null,
            string? channelName = null,
            string? reason = null,
            int? prepTimeMinutes = null,
            string? receiptId = null,
            string? rawPayload = null,
            bool queue = false)
        {
            // The description is stored with the row, so later reads show the text without mapping
            // the code again.
            var statusDescription = ResolveStatusDescription(newStatus);

            // A missing receipt id defaults to the outlet and master ids joined by a hyphen, e.g.
            // outlet 3 and master 1500 give "3-1500", so this method never stores a NULL
            // Receipt_ID.
            if (receiptId == null)
            {
                receiptId = $"{outletId}-{masterId}";
            }

            // Action_DateTime comes from GETDATE() on the database server, not from the caller.
            // The CASE has no ELSE, so Notify_After_Utc is the current UTC time when @Queue is 1
            // and NULL otherwise.
            const string query = @"
                INSERT INTO DeliverectOrdersTracker (
                    Customer_ID, Restaurant_ID, Outlet_ID,
                    Master_ID, Order_Seq, Deliverect_Order_ID,
                    Channel_Order_Display_ID, Channel_Name,
                    Previous_Status, New_Status, Status_Description,
                    Action_Source, Action_By, Action_DateTime,
                    Reason, Prep_Time_Minutes, Receipt_ID, Raw_Payload, Notify_After_Utc
                ) VALUES (
                    @Customer_ID, @Restaurant_ID, @Outlet_ID,
                    @Master_ID, @Order_Seq, @Deliverect_Order_ID,
                    @Channel_Order_Display_ID, @Channel_Name,
                    @Previous_Status, @New_Status, @Status_Description,
                    @Action_Source, @Action_By, GETDATE(),
                    @Reason, @Prep_Time_Minutes, @Receipt_ID, @Raw_Payload, CASE WHEN @Queue = 1 THEN SYSUTCDATETIME() END
                );";

            // A non-null transaction must belong to this connection; if the connection has a
            // transaction open, SqlClient requires it to be passed here or the command fails.
            await using var cmd = new SqlCommand(query, connection, transaction);

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
            // orderSeq is a long but the parameter is Int, so the cast keeps only the low 32 bits
            // for values outside the int range.
            cmd.Parameters.Add("@Order_Seq", SqlDbType.Int).Value = (int)orderSeq;
            // A null Deliverect order id is stored as an empty string rather than NULL, which lets
            // GetAuditTrailAsync read that column with GetString without a null check.
            cmd.Parameters.Add("@Deliverect_Order_ID", SqlDbType.NVarChar, 100).Value = deliverectOrderId ?? string.Empty;
            cmd.Parameters.Add("@Channel_Order_Display_ID", SqlDbType.NVarChar, 100).Value = (object?)channelOrderDisplayId ?? DBNull.Value;
            cmd.Parameters.Add("@Channel_Name", SqlDbType.NVarChar, 100).Value = (object?)channelName ?? DBNull.Value;
            cmd.Parameters.Add("@Previous_Status", SqlDbType.Int).Value = (object?)previousStatus ?? DBNull.Value;
            cmd.Parameters.Add("@New_Status", SqlDbType.Int).Value = newStatus;
            cmd.Parameters.Add("@Status_Description", SqlDbType.NVarChar, 100).Value = statusDescription;
            cmd.Parameters.Add("@Action_Source", SqlDbType.NVarChar, 50).Value = actionSource;
            cmd.Parameters.Add("@Action_By", SqlDbType.NVarChar, 255).Value = (object?)actionBy ?? DBNull.Value;
            // Strings longer than a parameter's declared size, such as a reason over 500
            // characters, are cut to that size by SqlClient.
            cmd.Parameters.Add("@Reason", SqlDbType.NVarChar, 500).Value = (object?)reason ?? DBNull.Value;
            cmd.Parameters.Add("@Prep_Time_Minutes", SqlDbType.Int).Value = (object?)prepTimeMinutes ?? DBNull.Value;
            cmd.Parameters.Add("@Receipt_ID", SqlDbType.NVarChar, 100).Value = (object?)receiptId ?? DBNull.Value;
            // Size -1 maps to NVARCHAR(MAX), so the raw payload is sent whole.
            cmd.Parameters.Add("@Raw_Payload", SqlDbType.NVarChar, -1).Value = (object?)rawPayload ?? DBNull.Value;
            // true is sent as bit 1, which makes the CASE in the query stamp Notify_After_Utc.
            cmd.Parameters.Add("@Queue", SqlDbType.Bit).Value = queue;

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads trail sorted ASC for a single master id.
        /// </summary>
        public static async Task<List<DeliverectTrackerEntryDto>> GetAuditTrailAsync(
            long customerId,
            long restaurantId,
            long outletId,
            long masterId)
        {
            // When no rows match, an empty list is returned, never null.
            var entries = new List<DeliverectTrackerEntryDto>();

            // Unlike LogTransitionAsync there is no try/catch here, so connection and query errors
            // reach the caller.
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // Tracker_ID breaks ties between rows with the same Action_DateTime, so rows written
            // in the same clock tick come back in a fixed order. Raw_Payload is not selected, so
            // entries carry no payload.
            const string query = @"
                SELECT Tracker_ID, Master_ID, Order_Seq, Deliverect_Order_ID,
                       Channel_Order_Display_ID, Channel_Name,
                       Previous_Status, New_Status, Status_Description,
                       Action_Source, Action_By, Action_DateTime,
                       Reason, Prep_Time_Minutes, Receipt_ID, Notify_After_Utc, Notify_Error
                FROM DeliverectOrdersTracker
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Master_ID = @Master_ID
                ORDER BY Action_DateTime ASC, Tracker_ID ASC;";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            // The ordinals passed to the Get methods below follow the SELECT list order; changing
            // that list means changing every index.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // ChannelUpdatePending is true exactly when Notify_After_Utc is not NULL, which
                // WriteTransitionAsync produces only when called with queue set to true.
                entries.Add(new DeliverectTrackerEntryDto
                {
                    TrackerId = reader.GetInt64(0),
                    MasterId = reader.GetInt64(1),
                    OrderSeq = reader.GetInt32(2),
                    DeliverectOrderId = reader.GetString(3),
                    ChannelOrderDisplayId = reader.IsDBNull(4) ? null : reader.GetString(4),
                    ChannelName = reader.IsDBNull(5) ? null : reader.GetString(5),
                    PreviousStatus = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    NewStatus = reader.GetInt32(7),
                    StatusDescription = reader.GetString(8),
                    ActionSource = reader.GetString(9),
                    ActionBy = reader.IsDBNull(10) ? null : reader.GetString(10),
                    ActionDateTime = reader.GetDateTime(11),
                    Reason = reader.IsDBNull(12) ? null : reader.GetString(12),
                    PrepTimeMinutes = reader.IsDBNull(13) ? null : reader.GetInt32(13),
                    ReceiptId = reader.IsDBNull(14) ? null : reader.GetString(14),
                    ChannelUpdatePending = !reader.IsDBNull(15),
                    ChannelUpdateError = reader.IsDBNull(16) ? null : reader.GetString(16)
                });
            }

            return entries;
        }
    }

    /// <summary>
    /// One tracker row as returned by GetAuditTrailAsync; the last two properties are derived from
    /// the Notify_After_Utc and Notify_Error columns rather than copied by name.
    /// </summary>
    public class DeliverectTrackerEntryDto
    {
        public long TrackerId { get; set; }
        public long MasterId { get; set; }
        public int OrderSeq { get; set; }
        public string DeliverectOrderId { get; set; } = string.Empty;
        public string? ChannelOrderDisplayId { get; set; }
        public string? ChannelName { get; set; }
        public int? PreviousStatus { get; set; }
        public int NewStatus { get; set; }
        public string StatusDescription { get; set; } = string.Empty;
        public string ActionSource { get; set; } = string.Empty;
        public string? ActionBy { get; set; }
        public DateTime ActionDateTime { get; set; }
        public string? Reason { get; set; }
        public int? PrepTimeMinutes { get; set; }
        public string? ReceiptId { get; set; }
        public bool ChannelUpdatePending { get; set; }
        public string? ChannelUpdateError { get; set; }
    }
}
