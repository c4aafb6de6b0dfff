using System.Data;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// Sends the order-status updates queued in DeliverectOrdersTracker (rows whose Notify_After_Utc
    /// is due) to Deliverect. A row Deliverect confirms loses its queue mark; a row it does not
    /// confirm keeps the mark, records the reason in Notify_Error and is tried again on the next
    /// round. Rounds run every Heartbeat_Interval_Sec seconds of the Deliverect settings, and only
    /// while the integration is enabled there.
    /// </summary>
    public sealed class DeliverectNotificationWorker : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (AppConfig.Deliverect_IsEnabled)
                    {
                        await SendDueNotificationsAsync(stoppingToken);
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    DebugHelper.Print("DeliverectNotificationWorker: round failed: {0}", ex.Message);
                }
                catch (Exception) when (stoppingToken.IsCancellationRequested)
                {
                    // Stopped mid-round: the database call ends with its own exception, not a
                    // cancellation, and the worker just stops.
                    break;
                }

                // The interval is read every second while waiting, so a settings change applies to
                // the wait under way, without a restart.
                var waitStarted = DateTime.UtcNow;
                try
                {
                    while (DateTime.UtcNow - waitStarted < TimeSpan.FromSeconds(
                        AppConfig.Deliverect_Heartbeat_Interval_Sec > 0 ? AppConfig.Deliverect_Heartbeat_Interval_Sec : 600))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private static async Task SendDueNotificationsAsync(CancellationToken stoppingToken)
        {
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;
            long outletId = AppConfig.Outlet_ID;

            var due = new List<(long TrackerId, string OrderId, int Status, string? ReceiptId, string? Reason)>();
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync(stoppingToken);
                using var cmd = new SqlCommand(@"
                    SELECT TOP (50) Tracker_ID, Deliverect_Order_ID, New_Status, Receipt_ID, Reason
                    FROM dbo.DeliverectOrdersTracker
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Notify_After_Utc IS NOT NULL
                      AND Notify_After_Utc <= SYSUTCDATETIME()
                    ORDER BY Notify_After_Utc ASC, Tracker_ID ASC;", connection);
                cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

                using var reader = await cmd.ExecuteReaderAsync(stoppingToken);
                while (await reader.ReadAsync(stoppingToken))
                {
                    due.Add((reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2),
                        reader.IsDBNull(3) ? null : reader.GetString(3),
                        reader.IsDBNull(4) ? null : reader.GetString(4)));
                }
            }

            foreach (var row in due)
            {
                if (stoppingToken.IsCancellationRequested) break;

                // Deliverect reads a reason only with a cancellation (110); other rows carry staff notes.
                var (errorCode, errorMessage, _) = await DeliverectApiClient.UpdateOrderStatusInDeliverectAsync(
                    row.OrderId, row.Status, row.ReceiptId, row.Status == 110 ? row.Reason : null);

                bool sent = errorCode == "Success";
                using var connection = new SqlConnection(AppConfig.POSConnString);
                await connection.OpenAsync(stoppingToken);
                using var update = new SqlCommand(sent
                    ? @"UPDATE dbo.DeliverectOrdersTracker SET Notify_After_Utc = NULL, Notify_Error = NULL
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID
                          AND Tracker_ID = @Tracker_ID AND Notify_After_Utc IS NOT NULL;"
                    : @"UPDATE dbo.DeliverectOrdersTracker SET Notify_Error = @Notify_Error
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID
                          AND Tracker_ID = @Tracker_ID AND Notify_After_Utc IS NOT NULL;", connection);
                update.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                update.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                update.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                update.Parameters.Add("@Tracker_ID", SqlDbType.BigInt).Value = row.TrackerId;
                if (!sent)
                {
                    string error = $"{errorCode}: {errorMessage}";
                    update.Parameters.Add("@Notify_Error", SqlDbType.NVarChar, 500).Value = error.Length > 500 ? error[..500] : error;
                }
                await update.ExecuteNonQueryAsync(stoppingToken);

                DebugHelper.Print("DeliverectNotificationWorker: tracker {0} status {1} for order {2}: {3}",
                    row.TrackerId, row.Status, row.OrderId, sent ? "sent" : $"{errorCode} {errorMessage}");
            }
        }
    }
}
