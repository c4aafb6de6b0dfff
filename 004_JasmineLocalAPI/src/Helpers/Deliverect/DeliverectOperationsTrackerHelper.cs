/*
 * Appends one row to the Deliverect operations log on each call. LogEventAsync opens its own
 * connection, binds every column as a typed parameter and runs a single INSERT. Nothing is looked
 * up or updated first, so logging the same event twice stores two rows.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// Writes the log of store, channel and menu operations kept in DeliverectOperationsTracker:
    /// inbound webhooks from Deliverect and the outbound actions taken from the outlet.
    /// </summary>
    public static class DeliverectOperationsTrackerHelper
    {
        /// <summary>
        /// Inserts one event row; what a caller leaves out is stored as NULL. Created_At takes the
        /// table's default; a failure reaches the caller, which decides whether it matters.
        /// </summary>
        public static async Task LogEventAsync(
            string webhookType,
            string? locationId = null,
            string? channelLinkId = null,
            int? channelId = null,
            string? channelName = null,
            string? operationType = null,
            string? status = null,
            bool? isActive = null,
            int? prepTimeDelay = null,
            string? actionSource = null,
            string? actionBy = null,
            string? reason = null,
            string? rawPayload = null,
            DateTime? eventDateTime = null,
            long? customerId = null,
            long? restaurantId = null,
            long? outletId = null)
        {
            // The column list and the VALUES list run in the same order. A new column has to be
            // added to both and bound as a parameter below, or the INSERT fails.
            const string sql = @"
                INSERT INTO dbo.DeliverectOperationsTracker
                    (Customer_ID, Restaurant_ID, Outlet_ID, Location_ID, Channel_Link_ID, Channel_ID, Channel_Name,
                     Webhook_Type, Operation_Type, Status, Is_Active, Prep_Time_Delay, Action_Source, Action_By,
                     Reason, Raw_Payload, Event_DateTime)
                VALUES
                    (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Location_ID, @Channel_Link_ID, @Channel_ID, @Channel_Name,
                     @Webhook_Type, @Operation_Type, @Status, @Is_Active, @Prep_Time_Delay, @Action_Source, @Action_By,
                     @Reason, @Raw_Payload, @Event_DateTime);";

            // Each call opens and disposes its own connection, so calls share no state with one
            // another.
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();
            using var cmd = new SqlCommand(sql, connection);
            // Casting to object? boxes the nullable id, which gives null when it has no value. The
            // ?? then turns that into DBNull.Value, the form ADO.NET needs to send SQL NULL.
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = (object?)customerId ?? DBNull.Value;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = (object?)restaurantId ?? DBNull.Value;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = (object?)outletId ?? DBNull.Value;
            // Text parameters declare a size, and SqlClient cuts a longer input value to that
            // size.
            cmd.Parameters.Add("@Location_ID", SqlDbType.NVarChar, 100).Value = (object?)locationId ?? DBNull.Value;
            cmd.Parameters.Add("@Channel_Link_ID", SqlDbType.NVarChar, 100).Value = (object?)channelLinkId ?? DBNull.Value;
            cmd.Parameters.Add("@Channel_ID", SqlDbType.Int).Value = (object?)channelId ?? DBNull.Value;
            cmd.Parameters.Add("@Channel_Name", SqlDbType.NVarChar, 100).Value = (object?)channelName ?? DBNull.Value;
            // Webhook_Type is the only column bound as given, with no NULL fallback.
            cmd.Parameters.Add("@Webhook_Type", SqlDbType.NVarChar, 50).Value = webhookType;
            cmd.Parameters.Add("@Operation_Type", SqlDbType.NVarChar, 50).Value = (object?)operationType ?? DBNull.Value;
            cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 50).Value = (object?)status ?? DBNull.Value;
            // The nullable bool maps to bit: true becomes 1, false becomes 0 and no value becomes
            // NULL.
            cmd.Parameters.Add("@Is_Active", SqlDbType.Bit).Value = (object?)isActive ?? DBNull.Value;
            cmd.Parameters.Add("@Prep_Time_Delay", SqlDbType.Int).Value = (object?)prepTimeDelay ?? DBNull.Value;
            cmd.Parameters.Add("@Action_Source", SqlDbType.NVarChar, 50).Value = (object?)actionSource ?? DBNull.Value;
            cmd.Parameters.Add("@Action_By", SqlDbType.NVarChar, 255).Value = (object?)actionBy ?? DBNull.Value;
            // Size -1 declares nvarchar(max), so reasons and raw payloads are stored whole at any
            // length.
            cmd.Parameters.Add("@Reason", SqlDbType.NVarChar, -1).Value = (object?)reason ?? DBNull.Value;
            cmd.Parameters.Add("@Raw_Payload", SqlDbType.NVarChar, -1).Value = (object?)rawPayload ?? DBNull.Value;
            // SqlDbType.DateTime is SQL datetime, whose range starts in 1753, so an earlier
            // DateTime makes the call throw. The value is stored as passed, with no time-zone
            // conversion here.
            cmd.Parameters.Add("@Event_DateTime", SqlDbType.DateTime).Value = (object?)eventDateTime ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
