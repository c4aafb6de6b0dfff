/*
 * Creates and updates restaurant orders in the POS SQL Server database. Each public entry point
 * opens its own connection and reads the outlet's printing option and working date before it
 * starts a transaction. It then runs every insert and update inside that one transaction, rolling
 * back and rethrowing on any exception. Order, detail and print-queue IDs come from per-outlet
 * rows in OutletsCounters, read under UPDLOCK and written back in the same batch. Items become one
 * detail row per unit, after which the master totals and tax summary are recomputed from the
 * non-voided detail rows. Order creation runs through a shared runner whose optional hooks add
 * duplicate-order detection, an atomic dining-table claim and intake registration.
 */
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers.Deliverect;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Static helper with no fields beyond two status constants, so every call gets its state from
    /// its arguments, the configuration and the database.
    /// </summary>
    public static class OrdersManagementHelper
    {
        /// <summary>
        /// Status returned when an origin-4 dine-in order cannot claim its table, because the table
        /// is already marked occupied or no matching row exists. The transaction is rolled back
        /// before this result reaches the caller.
        /// </summary>
        internal const string DeliverectTableUnavailable = "TableUnavailable";
        /// <summary>
        /// Status returned when an order with the same integrator order ID is already stored. The
        /// result carries that existing Master_ID and Order_Seq so the caller can answer without
        /// creating a second master.
        /// </summary>
        internal const string DeliverectOrderAlreadyRegistered = "AlreadyRegistered";

        /// <summary>
        /// Intake-aware creation that wraps the shared runner with three hooks. For Order_Origin 4
        /// the runner's own table occupancy is switched off, because the first hook claims the
        /// table itself with a conditional update. When the intake argument is null, the duplicate
        /// lookup and the registration hook do nothing, but the origin-4 table claim still runs.
        /// </summary>
        public static async Task<OrderOperationResultDto> CreateOrderWithDetailsAsync(CreateOrderWithDetailsRequest req, DeliverectIntake? deliverectIntake)
        {
            // The hooks are the only difference from the plain overload. Each hook receives the
            // runner's open connection and active transaction, so its writes commit or roll back
            // together with the order.
            return await CreateOrderWithDetailsInternalRunnerAsync(
                req,
                skipDefaultTableOccupancy: req.Order_Origin == 4,
                beforeMasterInsert: async (connection, transaction, customerId, restaurantId, outletId, tableId, hasDiningTable) =>
                {
                    if (deliverectIntake != null)
                    {
                        // Runs before any insert, so an order already stored for this integrator
                        // order ID is found and returned instead of being created again. A
                        // positive existingMasterId means such an order exists.
                        var (existingMasterId, existingSeq) = await DeliverectSettlement.LockIntakeAsync(
                            connection,
                            transaction,
                            customerId,
                            restaurantId,
                            outletId,
                            req.Integrator_Order_ID);

                        if (existingMasterId > 0)
                        {
                            return new OrderOperationResultDto
                            {
                                Status = DeliverectOrderAlreadyRegistered,
                                Master_ID = existingMasterId,
                                Order_Seq = existingSeq
                            };
                        }
                    }

                    // Only origin-4 orders for which the runner computed hasDiningTable (numeric
                    // table ID above 0 and dine-in kind) try to claim the table here.
                    if (hasDiningTable && req.Order_Origin == 4)
                    {
                        var (claimed, claimedMasterId, claimedSeq) = await TryClaimDeliverectTableAsync(
                            connection,
                            transaction,
                            customerId,
                            restaurantId,
                            outletId,
                            tableId,
                            req.Integrator_Order_ID);

                        // Any failed claim or any existing master aborts creation. With
                        // claimed=true and claimedMasterId=57, the update succeeded but the order
                        // is already stored, so AlreadyRegistered is returned and the runner's
                        // rollback undoes the occupancy just set. With claimed=false and
                        // claimedMasterId=0, the result is TableUnavailable.
                        if (!claimed || claimedMasterId > 0)
                        {
                            return new OrderOperationResultDto
                            {
                                Status = claimedMasterId > 0 ? DeliverectOrderAlreadyRegistered : DeliverectTableUnavailable,
                                Message = claimedMasterId > 0
                                    ? "Order already registered."
                                    : "The dining table is already occupied or unavailable.",
                                Master_ID = claimedMasterId,
                                Order_Seq = claimedSeq
                            };
                        }
                    }

                    // A null result tells the runner to go on with the master insert.
                    return null;
                },
                afterMasterInsert: async (connection, transaction, customerId, restaurantId, outletId, masterId, now) =>
                {
                    // Runs only after the master insert, because the active-order row is keyed by
                    // the newly allocated Master_ID.
                    if (!string.IsNullOrWhiteSpace(req.Operational_Payload_Json))
                    {
                        await InsertOmniChannelActiveOrderInternalAsync(
                            connection, transaction,
                            customerId, restaurantId, outletId, masterId,
                            req.Operational_Payload_Json, now);
                    }
                },
                beforeCommit: async (connection, transaction, customerId, restaurantId, outletId, masterId, orderSeq) =>
                {
                    // Registers the intake last, after details and totals, using the final
                    // orderSeq the runner passes in. An exception here rolls back the whole order.
                    if (deliverectIntake != null)
                    {
                        await DeliverectSettlement.RegisterIntakeAsync(
                            connection,
                            transaction,
                            customerId,
                            restaurantId,
                            outletId,
                            masterId,
                            orderSeq,
                            req,
                            deliverectIntake);
                    }
                });
        }

        /// <summary>
        /// Tries to mark one dining table occupied and, in the same batch, looks up any stored
        /// order with the integrator order ID. The UPDATE requires isOccupied = 0, so a table
        /// already marked occupied is never claimed again, and a row count of 1 means this call
        /// changed it. Returns the claim flag with MasterId and OrderSeq set to 0 when no matching
        /// order is found.
        /// </summary>
        private static async Task<(bool Claimed, long MasterId, long OrderSeq)> TryClaimDeliverectTableAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            long customerId,
            long restaurantId,
            long outletId,
            long tableId,
            string deliverectOrderId)
        {
            // The batch yields two result sets in a fixed order: the affected row count of the
            // conditional update, then at most one existing order row. The reader below consumes
            // them in that order.
            await using var command = new SqlCommand(@"
                SET NOCOUNT ON;

                UPDATE dbo.DinnerTables
                SET isOccupied = 1
                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID AND isOccupied = 0;

                SELECT @@ROWCOUNT;

                SELECT TOP (1) Master_ID, Order_Seq
                FROM dbo.OrdersMaster
                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID
                  AND Integrator_Name = N'Deliverect' AND Integrator_Order_ID = @DeliverectOrderId;",
                connection, transaction);

            command.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            command.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            command.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            command.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = tableId;
            // A missing integrator order ID is sent as SQL NULL.
            command.Parameters.Add("@DeliverectOrderId", SqlDbType.NVarChar, 100).Value = deliverectOrderId ?? (object)DBNull.Value;

            await using var reader = await command.ExecuteReaderAsync();
            // Claimed is true only when the first result set has a row and its value is 1. A count
            // of 0, for an occupied or missing table, means the table was not claimed.
            var claimed = await reader.ReadAsync() && reader.GetInt32(0) == 1;
            // NextResultAsync moves to the lookup query. If that query returns no row, the order
            // counts as not yet registered and zeros are returned.
            if (await reader.NextResultAsync() && await reader.ReadAsync())
            {
                return (claimed, reader.GetInt64(0), reader.GetInt32(1));
            }

            return (claimed, 0, 0);
        }

        /// <summary>
        /// Upserts the omni-channel active-order row for one master. When no row exists for the
        /// four key columns, it inserts one with the creation time. Otherwise it overwrites only
        /// the payload and leaves Created_DateTime unchanged. It uses the caller's transaction, so
        /// the row is discarded if the order rolls back.
        /// </summary>
        private static async Task InsertOmniChannelActiveOrderInternalAsync(
            SqlConnection connection, SqlTransaction transaction,
            long customerId, long restaurantId, long outletId,
            long masterId, string operationalJson, DateTime now)
        {
            using var cmd = new SqlCommand(@"
                IF NOT EXISTS (
                    SELECT 1 FROM dbo.OmniChannel_ActiveOrders
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Master_ID = @Master_ID
                )
                BEGIN
                    INSERT INTO dbo.OmniChannel_ActiveOrders (
                        Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Operational_Payload_Json, Created_DateTime
                    ) VALUES (
                        @Customer_ID, @Restaurant_ID, @Outlet_ID, @Master_ID, @Operational_Payload_Json, @Created_DateTime
                    );
                END
                ELSE
                BEGIN
                    UPDATE dbo.OmniChannel_ActiveOrders
                    SET Operational_Payload_Json = @Operational_Payload_Json
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Master_ID = @Master_ID;
                END", connection, transaction);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
            // Size -1 maps to NVARCHAR(MAX), so the parameter places no length limit on the
            // payload.
            cmd.Parameters.Add("@Operational_Payload_Json", SqlDbType.NVarChar, -1).Value = operationalJson;
            cmd.Parameters.Add("@Created_DateTime", SqlDbType.DateTime).Value = now;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Creates an order master with no detail lines, using its own connection and transaction,
        /// and occupies the dining table for dine-in orders.
        /// </summary>
        public static async Task<OrderOperationResultDto> CreateOrderMasterAsync(CreateOrderMasterRequest req)
        {
            // Null or non-positive IDs fall back to the configured defaults. For example, a
            // Customer_ID of 0 or -5 both become AppConfig.Customer_ID. The same rule is repeated
            // in every public entry point.
            long customerId = (req.Customer_ID == null || req.Customer_ID <= 0) ? AppConfig.Customer_ID : req.Customer_ID.Value;
            long restaurantId = (req.Restaurant_ID == null || req.Restaurant_ID <= 0) ? AppConfig.Restaurant_ID : req.Restaurant_ID.Value;
            long outletId = (req.Outlet_ID == null || req.Outlet_ID <= 0) ? AppConfig.Outlet_ID : req.Outlet_ID.Value;

            // A single timestamp is used for the open time and the payload creation time, so both
            // record the same instant.
            var now = DateTime.Now;

            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // 1. Fetch System Settings
            var (_, workingDate) = await GetGeneralSettingsInternalAsync(connection, null, customerId, restaurantId, outletId);

            // Settings are read before this point with a null transaction. After BeginTransaction,
            // every command on this connection has to carry the transaction.
            using var transaction = connection.BeginTransaction();

            try
            {
                // 2. Insert Order Master
                var (masterId, orderSeq) = await InsertOrderMasterInternalAsync(connection, transaction, customerId, restaurantId, outletId, req, now, workingDate);

                // 2.1 Create Omni-Channel Active Order if payload is provided
                if (!string.IsNullOrWhiteSpace(req.Operational_Payload_Json))
                {
                    await InsertOmniChannelActiveOrderInternalAsync(connection, transaction, customerId, restaurantId, outletId, masterId, req.Operational_Payload_Json, now);
                }

                // 3. Occupy Table if applicable
                if (req.Order_Kind == OrderKinds.DineIn && !string.IsNullOrWhiteSpace(req.DT_ID) && long.TryParse(req.DT_ID, out long dtId) && dtId > 0)
                {
                    // A dine-in order with a positive numeric DT_ID marks the table occupied
                    // without checking it first. A non-numeric DT_ID such as "T5" is skipped here,
                    // and the master row stores DT_ID 0 for it.
                    await UpdateTableOccupancyInternalAsync(connection, transaction, customerId, restaurantId, outletId, dtId, true);
                }

                await transaction.CommitAsync();

                // With no items yet, the result reports zero quantity and the delivery charges as
                // both the grand and the net value.
                return new OrderOperationResultDto
                {
                    Status = "OK",
                    Message = $"Order Master {masterId} created successfully",
                    Master_ID = masterId,
                    Order_Seq = orderSeq,
                    TotalItemsQty = 0,
                    Value_Grand = req.Delivery_Charges,
                    Value_Net = req.Delivery_Charges,
                    Working_Date = workingDate
                };
            }
            catch (Exception ex)
            {
                // A failure after BeginTransaction rolls back the counters, the master row, the
                // payload and the table update together, then rethrows to the caller.
                await transaction.RollbackAsync();
                DebugHelper.Print($"CRITICAL ERROR in CreateOrderMasterAsync: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Appends item lines to an existing master identified by req.Master_ID and recomputes that
        /// master's totals, all in one transaction. The detail insert uses the default
        /// sendToKitchen of true, so whether lines are flagged as sent depends only on the printing
        /// option. A ReadyToPrint row is queued when that option is one of the kitchen-printer
        /// modes.
        /// </summary>
        public static async Task<OrderOperationResultDto> AddItemsToOrderAsync(AddOrderDetailsRequest req)
        {
            // A null or empty item list is rejected before any connection is opened.
            if (req.Items == null || req.Items.Count == 0)
            {
                throw new ArgumentException("No line items provided to add.", nameof(req.Items));
            }

            long customerId = (req.Customer_ID == null || req.Customer_ID <= 0) ? AppConfig.Customer_ID : req.Customer_ID.Value;
            long restaurantId = (req.Restaurant_ID == null || req.Restaurant_ID <= 0) ? AppConfig.Restaurant_ID : req.Restaurant_ID.Value;
            long outletId = (req.Outlet_ID == null || req.Outlet_ID <= 0) ? AppConfig.Outlet_ID : req.Outlet_ID.Value;

            var now = DateTime.Now;

            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // The printing option is kept here, unlike in CreateOrderMasterAsync, because it
            // decides both the sent flag on new lines and whether a print job is queued.
            var (printingOptions, workingDate) = await GetGeneralSettingsInternalAsync(connection, null, customerId, restaurantId, outletId);

            using var transaction = connection.BeginTransaction();

            try
            {
                // Each unit gets its own detail row, so createdDetailIds holds one ID per unit.
                // For example, two lines with quantities 2 and 3 yield five IDs.
                var createdDetailIds = await InsertOrderDetailsInternalAsync(connection, transaction, customerId, restaurantId, outletId, req.Master_ID, req.Items, req.User_Name, now, workingDate, printingOptions);

                // Totals are recomputed from every non-voided detail of the master, not only the
                // new lines. The Order_Seq returned is the one stored on the master row.
                var (totalQty, grandVal, netVal, orderSeq) = await RecalculateAndUpdateMasterTotalsInternalAsync(connection, transaction, customerId, restaurantId, outletId, req.Master_ID);

                if (ShouldQueueReadyToPrint(printingOptions))
                {
                    await InsertReadyToPrintInternalAsync(connection, transaction, customerId, restaurantId, outletId, req.Master_ID);
                }

                await transaction.CommitAsync();

                // The message counts detail rows created, that is, units rather than request
                // lines.
                return new OrderOperationResultDto
                {
                    Status = "OK",
                    Message = $"{createdDetailIds.Count} item unit(s) added to Master {req.Master_ID}",
                    Master_ID = req.Master_ID,
                    Order_Seq = orderSeq,
                    TotalItemsQty = totalQty,
                    Value_Grand = grandVal,
                    Value_Net = netVal,
                    Working_Date = workingDate,
                    CreatedDetailIDs = createdDetailIds
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                DebugHelper.Print($"CRITICAL ERROR in AddItemsToOrderAsync: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Plain creation without hooks. Dine-in orders with a valid table always get the default
        /// occupancy update, whatever their origin.
        /// </summary>
        public static async Task<OrderOperationResultDto> CreateOrderWithDetailsAsync(CreateOrderWithDetailsRequest req)
        {
            return await CreateOrderWithDetailsInternalRunnerAsync(req);
        }

        /// <summary>
        /// Shared creation pipeline. Inside the single transaction the steps run in this order:
        /// beforeMasterInsert, which may return an early result that is rolled back and returned
        /// unchanged; the master insert; afterMasterInsert; optional table occupancy; detail insert
        /// and total recalculation when items exist; an optional ReadyToPrint entry; beforeCommit;
        /// and commit.
        /// </summary>
        private static async Task<OrderOperationResultDto> CreateOrderWithDetailsInternalRunnerAsync(
            CreateOrderWithDetailsRequest req,
            bool skipDefaultTableOccupancy = false,
            Func<SqlConnection, SqlTransaction, long, long, long, long, bool, Task<OrderOperationResultDto?>>? beforeMasterInsert = null,
            Func<SqlConnection, SqlTransaction, long, long, long, long, DateTime, Task>? afterMasterInsert = null,
            Func<SqlConnection, SqlTransaction, long, long, long, long, long, Task>? beforeCommit = null)
        {
            long customerId = (req.Customer_ID == null || req.Customer_ID <= 0) ? AppConfig.Customer_ID : req.Customer_ID.Value;
            long restaurantId = (req.Restaurant_ID == null || req.Restaurant_ID <= 0) ? AppConfig.Restaurant_ID : req.Restaurant_ID.Value;
            long outletId = (req.Outlet_ID == null || req.Outlet_ID <= 0) ? AppConfig.Outlet_ID : req.Outlet_ID.Value;

            // hasDiningTable needs all three conditions: a numeric DT_ID, a value above 0 and a
            // dine-in kind. When parsing fails, tableId is 0 and is still passed to the first
            // hook.
            bool hasDiningTable = long.TryParse(req.DT_ID, out long tableId) && tableId > 0 && req.Order_Kind == OrderKinds.DineIn;

            var now = DateTime.Now;

            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // Read outside the transaction. printingOptions later decides the sent flag on new
            // lines and whether a print job is queued.
            var (printingOptions, workingDate) = await GetGeneralSettingsInternalAsync(connection, null, customerId, restaurantId, outletId);

            using var transaction = connection.BeginTransaction();

            try
            {
                if (beforeMasterInsert != null)
                {
                    // The hook receives tableId and hasDiningTable so it can claim the table
                    // itself before the master exists.
                    var earlyResult = await beforeMasterInsert(connection, transaction, customerId, restaurantId, outletId, tableId, hasDiningTable);
                    if (earlyResult != null)
                    {
                        // Rolling back here discards anything the hook wrote, such as a table it
                        // marked occupied before finding a stored order.
                        await transaction.RollbackAsync();
                        return earlyResult;
                    }
                }

                var (masterId, orderSeq) = await InsertOrderMasterInternalAsync(connection, transaction, customerId, restaurantId, outletId, req, now, workingDate);

                if (afterMasterInsert != null)
                {
                    await afterMasterInsert(connection, transaction, customerId, restaurantId, outletId, masterId, now);
                }

                // Skipped when a hook already handles occupancy. Otherwise the table is set
                // occupied even if it already was.
                if (hasDiningTable && !skipDefaultTableOccupancy)
                {
                    await UpdateTableOccupancyInternalAsync(connection, transaction, customerId, restaurantId, outletId, tableId, true);
                }

                List<long> createdDetailIds = new List<long>();
                int totalQty = 0;
                // Without items, the grand and net values stay equal to the delivery charges and
                // the master totals are not recalculated. For example, Delivery_Charges of 2.500
                // with no items returns 2.500 for both and a quantity of 0.
                decimal grandVal = req.Delivery_Charges;
                decimal netVal = req.Delivery_Charges;

                if (req.Items != null && req.Items.Count > 0)
                {
                    // Lines are flagged as sent only when req.SendToKitchen is true and the
                    // printing option is not receipt-printer mode. Waiter_Name is recorded as the
                    // user who added them.
                    createdDetailIds = await InsertOrderDetailsInternalAsync(connection, transaction, customerId, restaurantId, outletId, masterId, req.Items, req.Waiter_Name, now, workingDate, printingOptions, req.SendToKitchen);
                    var summary = await RecalculateAndUpdateMasterTotalsInternalAsync(connection, transaction, customerId, restaurantId, outletId, masterId);
                    totalQty = summary.TotalQty;
                    grandVal = summary.GrandVal;
                    netVal = summary.NetVal;
                    // The recalculated Order_Seq is read back from the stored master and replaces
                    // the value returned by the insert.
                    orderSeq = summary.OrderSeq;

                    // A print job needs both SendToKitchen and a kitchen-printer mode. An order
                    // created with no items never queues one here.
                    if (req.SendToKitchen && ShouldQueueReadyToPrint(printingOptions))
                    {
                        await InsertReadyToPrintInternalAsync(connection, transaction, customerId, restaurantId, outletId, masterId);
                    }
                }

                if (beforeCommit != null)
                {
                    // Runs after all order writes, so the hook gets the final orderSeq. An
                    // exception here rolls back the whole order.
                    await beforeCommit(connection, transaction, customerId, restaurantId, outletId, masterId, orderSeq);
                }

                await transaction.CommitAsync();

                return new OrderOperationResultDto
                {
                    Status = "OK",
                    Message = $"Order Master {masterId} with {createdDetailIds.Count} item(s) created successfully",
                    Master_ID = masterId,
                    Order_Seq = orderSeq,
                    TotalItemsQty = totalQty,
                    Value_Grand = grandVal,
                    Value_Net = netVal,
                    Working_Date = workingDate,
                    CreatedDetailIDs = createdDetailIds
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                DebugHelper.Print($"CRITICAL ERROR in CreateOrderWithDetailsAsync: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Reads the outlet's printing option and working date from POSGeneralSettings, using only
        /// the first row returned. The defaults are "Kitchen Printers" and today's local date when
        /// no row matches or a column is null. The working date is returned as a yyyy-MM-dd string,
        /// which callers parse back with DateTime.Parse.
        /// </summary>
        private static async Task<(string PrintingOptions, string WorkingDate)> GetGeneralSettingsInternalAsync(SqlConnection connection, SqlTransaction? transaction, long customerId, long restaurantId, long outletId)
        {
            string printingOptions = "Kitchen Printers";
            // Formatting keeps only the date part, so any time of day in a stored working date is
            // dropped.
            string workingDate = DateTime.Today.ToString("yyyy-MM-dd");

            using var cmd = new SqlCommand(@"

                SELECT Printing_Options, Working_Date 

                FROM POSGeneralSettings 

                WHERE Customer_ID = @Customer_ID 

                  AND Restaurant_ID = @Restaurant_ID 

                  AND Outlet_ID = @Outlet_ID", connection, transaction);

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;

            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;

            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())

            {

                if (!reader.IsDBNull(0))

                {

                    printingOptions = reader.GetString(0);

                }

                if (!reader.IsDBNull(1))

                {

                    workingDate = reader.GetDateTime(1).ToString("yyyy-MM-dd");

                }

            }
            return (printingOptions, workingDate);
        }

        /// <summary>
        /// Allocates Master_ID and Order_Seq from the outlet's OutletsCounters rows, inserts the
        /// master and writes both counters back, all in one batch on the caller's transaction.
        /// Because the counter reads take UPDLOCK, a concurrent allocator for the same outlet waits
        /// on those rows until this transaction ends and then reads the updated value.
        /// </summary>
        private static async Task<(long MasterId, long OrderSeq)> InsertOrderMasterInternalAsync(SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId, long outletId, CreateOrderMasterRequest req, DateTime now, string workingDate)
        {
            // Order_Seq wraps: the counter is written back as 0 once the allocated value exceeds
            // 999. For example, a counter at 999 gives this order Order_Seq 1000 and stores 0, so
            // the next order gets 1. Item quantity and Value_Grand start at 0, while
            // Value_With_Delivery_Charges and Value_Net start at Delivery_Charges until the
            // recalculation runs.
            using var cmd = new SqlCommand(@"

                DECLARE @Master_ID bigint = 0;

                DECLARE @Order_Seq bigint = 0;

                SELECT @Master_ID = Counter_Value + 1 

                FROM OutletsCounters WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)) 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersMaster_ID';

                SELECT @Order_Seq = Counter_Value + 1 

                FROM OutletsCounters WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)) 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersMaster_Seq';

                INSERT INTO OrdersMaster (

                    Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Order_Seq, Order_Kind, Order_Origin, 

                    Working_Date, Open_DateTime, Waiter_Name, Address_ID, Company_ID, DT_ID, Driver_Name,

                    Financial_Status, Kitchen_Status, Order_PayOption, Order_Upper_Line, Order_Downer_Line, 

                    Order_ItemsQty, Value_Grand, Delivery_Charges, Value_With_Delivery_Charges, Discount, 

                    Value_After_Discount, Tax_VAT, Value_Net, Account_ID, Customer_Cash, Customer_Change, 

                    Order_Covers, Order_Selective_TAX, Order_Tips, Tentative_Cost, Master_Remarks,

                    DC_Customer_Name, DC_Customer_Mobile, DC_Customer_Email,

                    Integrator_Name, Integrator_Order_ID, Platform_Channel_ID, Channel_Order_ID, Channel_Order_Display_ID,
                    Extra_Fees_Json, Value_ExtraFees

                ) 

                VALUES (

                    @Customer_ID, @Restaurant_ID, @Outlet_ID, @Master_ID, @Order_Seq, @Order_Kind, @Order_Origin, 

                    @Working_Date, @Open_DateTime, @Waiter_Name, @Address_ID, @Company_ID, @DT_ID, @Driver_Name,

                    @Financial_Status, @Kitchen_Status, @Order_PayOption, @Order_Upper_Line, @Order_Downer_Line, 

                    0, 0, @Delivery_Charges, @Delivery_Charges, @Discount, 

                    0, 0, @Delivery_Charges, 0, 0, 0, 

                    @Order_Covers, 0, @Order_Tips, 0, @Master_Remarks,

                    @DC_Customer_Name, @DC_Customer_Mobile, @DC_Customer_Email,

                    @Integrator_Name, @Integrator_Order_ID, @Platform_Channel_ID, @Channel_Order_ID, @Channel_Order_Display_ID,
                    @Extra_Fees_Json, @Value_ExtraFees

                );

                UPDATE OutletsCounters 

                SET Counter_Value = @Master_ID 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersMaster_ID';

                UPDATE OutletsCounters 

                SET Counter_Value = CASE WHEN @Order_Seq > 999 THEN 0 ELSE @Order_Seq END 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersMaster_Seq';

                SELECT @Master_ID, @Order_Seq;", connection, transaction);

            // Core Identifiers

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;

            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;

            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            // Order Classification

            cmd.Parameters.Add("@Order_Kind", SqlDbType.Int).Value = (int)req.Order_Kind;

            cmd.Parameters.Add("@Order_Origin", SqlDbType.Int).Value = req.Order_Origin;

            // Timestamps & Staff

            cmd.Parameters.Add("@Working_Date", SqlDbType.DateTime).Value = DateTime.Parse(workingDate);

            // Open_DateTime is the caller's shared timestamp. Working_Date is the business date
            // from settings and can differ from today.
            cmd.Parameters.Add("@Open_DateTime", SqlDbType.DateTime).Value = now;

            cmd.Parameters.Add("@Waiter_Name", SqlDbType.NVarChar, 100).Value = req.Waiter_Name ?? string.Empty;

            // Dispatch Relationships

            cmd.Parameters.Add("@Address_ID", SqlDbType.BigInt).Value = req.Address_ID;

            cmd.Parameters.Add("@Company_ID", SqlDbType.BigInt).Value = req.Company_ID;

            // A missing or non-numeric DT_ID is stored as 0 rather than NULL.
            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = long.TryParse(req.DT_ID, out long dtId) ? dtId : 0;

            // Optional text values such as the driver, customer contact and integrator fields are
            // sent as SQL NULL when absent. The waiter name, receipt lines and remarks fall back
            // to empty strings instead.
            cmd.Parameters.Add("@Driver_Name", SqlDbType.NVarChar, 100).Value = req.Driver_Name ?? (object)DBNull.Value;

            // Receipt Text Lines

            cmd.Parameters.Add("@Order_Upper_Line", SqlDbType.NVarChar, 255).Value = req.Order_Upper_Line ?? string.Empty;

            cmd.Parameters.Add("@Order_Downer_Line", SqlDbType.NVarChar, 255).Value = req.Order_Downer_Line ?? string.Empty;

            // Financial Adjustments

            cmd.Parameters.Add("@Delivery_Charges", SqlDbType.Decimal).Value = req.Delivery_Charges;

            cmd.Parameters.Add("@Discount", SqlDbType.Decimal).Value = req.Discount;

            cmd.Parameters.Add("@Order_Tips", SqlDbType.Decimal).Value = req.Order_Tips;

            // Occupancy & Remarks

            cmd.Parameters.Add("@Order_Covers", SqlDbType.Int).Value = req.Order_Covers > 0 ? req.Order_Covers : 1;

            cmd.Parameters.Add("@Master_Remarks", SqlDbType.NVarChar, 500).Value = req.Master_Remarks ?? string.Empty;

            // Delivery Endpoint Customer Parameters

            cmd.Parameters.Add("@DC_Customer_Name", SqlDbType.NVarChar, 100).Value = req.DC_Customer_Name ?? (object)DBNull.Value;

            cmd.Parameters.Add("@DC_Customer_Mobile", SqlDbType.NVarChar, 50).Value = req.DC_Customer_Mobile ?? (object)DBNull.Value;

            cmd.Parameters.Add("@DC_Customer_Email", SqlDbType.NVarChar, 100).Value = req.DC_Customer_Email ?? (object)DBNull.Value;

            // Blank or whitespace-only statuses default to Open, New and Pending respectively.
            // Values that are provided are trimmed before storing.
            string financialStatus = !string.IsNullOrWhiteSpace(req.Financial_Status) ? req.Financial_Status.Trim() : "Open";

            cmd.Parameters.Add("@Financial_Status", SqlDbType.NVarChar, 50).Value = financialStatus;

            cmd.Parameters.Add("@Kitchen_Status", SqlDbType.NVarChar, 50).Value = !string.IsNullOrWhiteSpace(req.Kitchen_Status) ? req.Kitchen_Status.Trim() : "New";

            cmd.Parameters.Add("@Order_PayOption", SqlDbType.NVarChar, 50).Value = !string.IsNullOrWhiteSpace(req.Order_PayOption) ? req.Order_PayOption.Trim() : "Pending";

            cmd.Parameters.Add("@Integrator_Name", SqlDbType.NVarChar, 50).Value = req.Integrator_Name ?? (object)DBNull.Value;

            cmd.Parameters.Add("@Integrator_Order_ID", SqlDbType.NVarChar, 100).Value = req.Integrator_Order_ID ?? (object)DBNull.Value;

            cmd.Parameters.Add("@Platform_Channel_ID", SqlDbType.Int).Value = req.Platform_Channel_ID ?? (object)DBNull.Value;

            cmd.Parameters.Add("@Channel_Order_ID", SqlDbType.NVarChar, 100).Value = req.Channel_Order_ID ?? (object)DBNull.Value;

            cmd.Parameters.Add("@Channel_Order_Display_ID", SqlDbType.NVarChar, 100).Value = req.Channel_Order_Display_ID ?? (object)DBNull.Value;

            // Whitespace-only fee JSON is stored as NULL, so the recalculation later finds no fee
            // inputs.
            cmd.Parameters.Add("@Extra_Fees_Json", SqlDbType.NVarChar, -1).Value = !string.IsNullOrWhiteSpace(req.Extra_Fees_Json) ? req.Extra_Fees_Json : (object)DBNull.Value;

            AddDecimalParam(cmd, "@Value_ExtraFees", 18, 3, req.Value_ExtraFees);

            using var reader = await cmd.ExecuteReaderAsync();

            // The batch's final SELECT returns the allocated pair. If no row comes back, the
            // method throws instead of returning zero IDs.
            if (await reader.ReadAsync())

            {

                long masterId = reader.GetInt64(0);

                long orderSeq = reader.GetInt64(1);

                return (masterId, orderSeq);

            }
            throw new InvalidOperationException("Failed to insert Order Master and retrieve allocated IDs.");
        }

        /// <summary>
        /// Inserts one OrdersDetails row per unit of each line, allocating every Detail_ID from the
        /// outlet counter under UPDLOCK, and returns the IDs in insertion order. The command and
        /// its parameters are built once and only their values change, so every per-line column
        /// must be reassigned on each pass of the loop. Void, complimentary and custody flags are
        /// always inserted as 0.
        /// </summary>
        private static async Task<List<long>> InsertOrderDetailsInternalAsync(
            SqlConnection connection, SqlTransaction transaction,
            long customerId, long restaurantId, long outletId,
            long masterId, List<OrderItemDto> items,
            string addedBy, DateTime now, string workingDate,
            string printingOptions, bool sendToKitchen = true)
        {
            List<long> createdDetailIds = new List<long>();

            // Lines count as sent when sending is requested and the printing option is anything
            // other than "Receipt Printer", compared case-insensitively. For example, "Kitchen
            // Printers" with sendToKitchen true gives isSent 1.
            bool isSent = sendToKitchen && !printingOptions.Equals("Receipt Printer", StringComparison.OrdinalIgnoreCase);

            // Item_Qty is fixed at 1 because quantity is expanded into repeated rows. The final
            // SELECT returns the new Detail_ID as the scalar result.
            using var cmd = new SqlCommand(@"

                DECLARE @Detail_ID bigint = 0;

                SELECT @Detail_ID = Counter_Value + 1 

                FROM OutletsCounters WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)) 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersDetail_ID';

                INSERT INTO OrdersDetails (

                    Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Detail_ID, Working_Date, Added_DateTime, 

                    Added_By, isSent, Sent_DateTime, Sent_By, Category_Kind, Category_ID, Item_ID, 

                    Item_Name_PL, Item_Name_SL, Item_Cost, Item_Price, Item_Selective_Tax_Amount, Item_TaxedPrice, 

                    Item_Qty, withRemarks, Remarks, AddOns_IDs, AddOns_Names_PL, AddOns_Names_SL, Seat_No, 

                    isComplementary, isCustody, isPrinted, isServed, isVoided, Voided_By, Revenue_Account, Expenses_Account,

                    Integrator_Line_ID, Item_PLU

                ) 

                VALUES (

                    @Customer_ID, @Restaurant_ID, @Outlet_ID, @Master_ID, @Detail_ID, @Working_Date, @Added_DateTime, 

                    @Added_By, @isSent, @Sent_DateTime, @Sent_By, @Category_Kind, @Category_ID, @Item_ID, 

                    @Item_Name_PL, @Item_Name_SL, @Item_Cost, @Item_Price, @Item_Selective_Tax_Amount, @Item_TaxedPrice, 

                    1, @withRemarks, @Remarks, @AddOns_IDs, @AddOns_Names_PL, @AddOns_Names_SL, @Seat_No, 

                    0, 0, @isPrinted, @isServed, 0, NULL, @Revenue_Account, @Expenses_Account,

                    @Integrator_Line_ID, @Item_PLU

                );

                UPDATE OutletsCounters 

                SET Counter_Value = @Detail_ID 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'OrdersDetail_ID';

                SELECT @Detail_ID;", connection, transaction);

            // Core Identifiers

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;

            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;

            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            // Timestamps & Sequence

            cmd.Parameters.Add("@Working_Date", SqlDbType.DateTime).Value = DateTime.Parse(workingDate);

            cmd.Parameters.Add("@Added_DateTime", SqlDbType.DateTime).Value = now;

            cmd.Parameters.Add("@Added_By", SqlDbType.NVarChar, 100).Value = addedBy ?? string.Empty;

            // Per-line parameters are created here without values and filled in for each line
            // inside the loop.
            var pIsSent = cmd.Parameters.Add("@isSent", SqlDbType.Bit);

            var pSentDateTime = cmd.Parameters.Add("@Sent_DateTime", SqlDbType.DateTime);

            var pSentBy = cmd.Parameters.Add("@Sent_By", SqlDbType.NVarChar, 100);

            var pIsPrinted = cmd.Parameters.Add("@isPrinted", SqlDbType.Bit);

            var pIsServed = cmd.Parameters.Add("@isServed", SqlDbType.Bit);

            var pCategoryKind = cmd.Parameters.Add("@Category_Kind", SqlDbType.NVarChar, 50);

            var pCategoryId = cmd.Parameters.Add("@Category_ID", SqlDbType.BigInt);

            var pItemId = cmd.Parameters.Add("@Item_ID", SqlDbType.BigInt);

            var pItemNamePL = cmd.Parameters.Add("@Item_Name_PL", SqlDbType.NVarChar, 255);

            var pItemNameSL = cmd.Parameters.Add("@Item_Name_SL", SqlDbType.NVarChar, 255);

            var pItemCost = cmd.Parameters.Add("@Item_Cost", SqlDbType.Decimal);

            var pItemPrice = cmd.Parameters.Add("@Item_Price", SqlDbType.Decimal);

            var pTaxAmount = cmd.Parameters.Add("@Item_Selective_Tax_Amount", SqlDbType.Decimal);

            var pTaxedPrice = cmd.Parameters.Add("@Item_TaxedPrice", SqlDbType.Decimal);

            var pWithRemarks = cmd.Parameters.Add("@withRemarks", SqlDbType.Bit);

            var pRemarks = cmd.Parameters.Add("@Remarks", SqlDbType.NVarChar, 500);

            var pAddOnsIds = cmd.Parameters.Add("@AddOns_IDs", SqlDbType.NVarChar, 500);

            var pAddOnsNamesPL = cmd.Parameters.Add("@AddOns_Names_PL", SqlDbType.NVarChar, 500);

            var pAddOnsNamesSL = cmd.Parameters.Add("@AddOns_Names_SL", SqlDbType.NVarChar, 500);

            var pSeatNo = cmd.Parameters.Add("@Seat_No", SqlDbType.Int);

            var pRevenueAccount = cmd.Parameters.Add("@Revenue_Account", SqlDbType.BigInt);

            var pExpensesAccount = cmd.Parameters.Add("@Expenses_Account", SqlDbType.BigInt);

            var pIntegratorLineId = cmd.Parameters.Add("@Integrator_Line_ID", SqlDbType.NVarChar, 100);

            var pItemPlu = cmd.Parameters.Add("@Item_PLU", SqlDbType.NVarChar, 100);

            foreach (var line in items)

            {

                // Fee lines are always flagged as sent, and are also marked printed and served at
                // insert, whatever the printing mode or sendToKitchen.
                bool lineIsSent = line.Is_Fee_Line || isSent;

                pIsSent.Value = lineIsSent;

                pSentDateTime.Value = lineIsSent ? (object)now : DBNull.Value;

                pSentBy.Value = lineIsSent ? (object)addedBy ?? string.Empty : DBNull.Value;

                pIsPrinted.Value = line.Is_Fee_Line;

                pIsServed.Value = line.Is_Fee_Line;

                // Zero or negative quantities are treated as 1, so every line yields at least one
                // row.
                int qty = line.Ordered_Item_Qty > 0 ? line.Ordered_Item_Qty : 1;

                // Map Remaining Properties

                pCategoryKind.Value = line.Menu_Category_Kind ?? string.Empty;

                pCategoryId.Value = line.Menu_Category_ID;

                pItemId.Value = line.Menu_Item_ID;

                pItemNamePL.Value = line.Menu_Item_Name_PL ?? string.Empty;

                pItemNameSL.Value = line.Menu_Item_Name_SL ?? string.Empty;

                pItemCost.Value = line.Ordered_Item_Cost;

                pItemPrice.Value = line.Ordered_Item_Price;

                // The selective tax is always stored as 0, so rows added here contribute nothing
                // to the master's Order_Selective_TAX sum.
                pTaxAmount.Value = 0.00m;

                // A non-positive taxed price falls back to the plain price. For example, a price
                // of 4.000 with a taxed price of 0 stores 4.000 in Item_TaxedPrice, the column
                // that the master's Value_Grand sums.
                pTaxedPrice.Value = line.Ordered_Item_TaxedPrice > 0.00m ? line.Ordered_Item_TaxedPrice : line.Ordered_Item_Price;

                // Remarks are trimmed and stored only when they are not blank, and withRemarks
                // mirrors that check.
                bool hasRemarks = !string.IsNullOrWhiteSpace(line.Ordered_Item_Instructions);

                pWithRemarks.Value = hasRemarks;

                pRemarks.Value = hasRemarks ? (object)line.Ordered_Item_Instructions.Trim() : DBNull.Value;

                pAddOnsIds.Value = line.Ordered_Item_AddOns_IDs ?? (object)DBNull.Value;

                pAddOnsNamesPL.Value = line.Ordered_Item_AddOns_Names_PL ?? (object)DBNull.Value;

                pAddOnsNamesSL.Value = line.Ordered_Item_AddOns_Names_SL ?? (object)DBNull.Value;

                // A missing seat number is stored as 0.
                pSeatNo.Value = line.Seat_No ?? 0;

                pRevenueAccount.Value = line.Revenue_Account;

                // The line's Cost_Account is stored in the Expenses_Account column.
                pExpensesAccount.Value = line.Cost_Account;
                pIntegratorLineId.Value = line.Integrator_Line_ID ?? (object)DBNull.Value;
                pItemPlu.Value = line.Item_PLU ?? (object)DBNull.Value;

                // Explode Multi-Unit Line Items Generation Loops with Detail_ID capture

                for (int i = 0; i < qty; i++)

                {

                    // Each execution allocates a fresh Detail_ID and inserts an identical row. For
                    // example, a quantity of 3 runs the batch three times and adds three IDs.
                    object? scalarResult = await cmd.ExecuteScalarAsync();

                    // The scalar is parsed from its string form. A null or unparsable result is
                    // not added to the returned list.
                    if (scalarResult != null && long.TryParse(scalarResult.ToString(), out long newDetailId))

                    {

                        createdDetailIds.Add(newDetailId);

                    }

                }

            }

            return createdDetailIds;
        }

        /// <summary>
        /// Turns the stored fee JSON into tax inputs for the calculator. It expects an object with
        /// a "fees" array and returns an empty list for null or blank input, a missing property or
        /// a non-array value. It skips entries that are not objects and fills absent or non-numeric
        /// fields with an empty string, 0 or null.
        /// </summary>
        private static List<TaxFeeInput> ParseTaxFeeInputsFromExtraFeesJson(string? extraFeesJson)
        {
            var inputs = new List<TaxFeeInput>();
            if (string.IsNullOrWhiteSpace(extraFeesJson))
            {
                return inputs;
            }

            try
            {
                using var doc = JsonDocument.Parse(extraFeesJson);
                if (!doc.RootElement.TryGetProperty("fees", out var feesArray) || feesArray.ValueKind != JsonValueKind.Array)
                {
                    return inputs;
                }

                foreach (var fee in feesArray.EnumerateArray())
                {
                    if (fee.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Example: {"fees":[{"vatAmount":1.5}]} yields one input with VATAmount 1.5,
                    // an empty TaxCategory, null exemption fields and 0 for the other amounts.
                    inputs.Add(new TaxFeeInput
                    {
                        TaxCategory = fee.TryGetProperty("taxCategory", out var tc) ? (tc.GetString() ?? string.Empty) : string.Empty,
                        ResolvedTaxPercentage = fee.TryGetProperty("resolvedTaxPercentage", out var rtp) && rtp.TryGetDecimal(out var rtpVal) ? rtpVal : 0.00m,
                        TaxExemptionReasonCode = fee.TryGetProperty("taxExemptionReasonCode", out var re) ? re.GetString() : null,
                        TaxExemptionReason = fee.TryGetProperty("taxExemptionReason", out var rr) ? rr.GetString() : null,
                        AmountExcludingVAT = fee.TryGetProperty("amountExcludingVat", out var ev) && ev.TryGetDecimal(out var evVal) ? evVal : 0.00m,
                        VATAmount = fee.TryGetProperty("vatAmount", out var va) && va.TryGetDecimal(out var vaVal) ? vaVal : 0.00m,
                        AmountIncludingVAT = fee.TryGetProperty("amountIncludingVat", out var iv) && iv.TryGetDecimal(out var ivVal) ? ivVal : 0.00m,
                    });
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, a non-object root or a non-string field such as a numeric
                // taxCategory throws inside the try. The exception is logged and the inputs
                // collected so far are returned, so the totals are still written.
                DebugHelper.Print($"{nameof(OrdersManagementHelper)}.{nameof(ParseTaxFeeInputsFromExtraFeesJson)} warning: {ex.Message}");
            }

            return inputs;
        }

        /// <summary>
        /// Recomputes a master's totals from stored rows and writes them back. One query reads the
        /// master's delivery charges, discount, Order_Seq and fee JSON together with counts and
        /// sums over its non-voided details. The tax calculator then receives the item total,
        /// delivery charges, discount, outlet VAT percentage, currency minor units and the parsed
        /// fee inputs. Returns the quantity, the item grand value, the calculator's inclusive net
        /// total and the stored Order_Seq.
        /// </summary>
        private static async Task<(int TotalQty, decimal GrandVal, decimal NetVal, long OrderSeq)> RecalculateAndUpdateMasterTotalsInternalAsync(SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId, long outletId, long masterId)
        {
            int totalQty = 0;
            decimal valueGrand = 0.00m;
            decimal selectiveTax = 0.00m;
            decimal tentativeCost = 0.00m;
            decimal deliveryCharges = 0.00m;
            decimal discount = 0.00m;
            long orderSeq = 0;
            string? extraFeesJson = null;

            // OUTER APPLY keeps the master row even when it has no non-voided details, and ISNULL
            // turns that case into zeros. The quantity is a row count, which equals units because
            // each unit is its own row.
            using var readCmd = new SqlCommand(@"
                SELECT
                    ISNULL(DetailsSummary.Order_ItemsQty, 0) AS Order_ItemsQty,
                    ISNULL(DetailsSummary.Value_Grand, 0) AS Value_Grand,
                    ISNULL(DetailsSummary.Order_Selective_TAX, 0) AS Order_Selective_TAX,
                    ISNULL(DetailsSummary.Tentative_Cost, 0) AS Tentative_Cost,
                    ISNULL(OM.Delivery_Charges, 0) AS Delivery_Charges,
                    ISNULL(OM.Discount, 0) AS Discount,
                    OM.Order_Seq,
                    OM.Extra_Fees_Json
                FROM OrdersMaster OM
                OUTER APPLY (
                    SELECT COUNT(1) AS Order_ItemsQty,
                           ISNULL(SUM(Item_TaxedPrice), 0) AS Value_Grand,
                           ISNULL(SUM(Item_Selective_Tax_Amount), 0) AS Order_Selective_TAX,
                           ISNULL(SUM(Item_Cost), 0) AS Tentative_Cost
                    FROM OrdersDetails
                    WHERE Customer_ID = OM.Customer_ID
                      AND Restaurant_ID = OM.Restaurant_ID
                      AND Outlet_ID = OM.Outlet_ID
                      AND Master_ID = OM.Master_ID
                      AND isVoided = 0
                ) AS DetailsSummary
                WHERE OM.Customer_ID = @Customer_ID
                  AND OM.Restaurant_ID = @Restaurant_ID
                  AND OM.Outlet_ID = @Outlet_ID
                  AND OM.Master_ID = @Master_ID;", connection, transaction);

            readCmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            readCmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            readCmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            readCmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            using (var reader = await readCmd.ExecuteReaderAsync())
            {
                // If the master does not exist, no row is read, every total stays 0 and the update
                // below matches nothing.
                if (await reader.ReadAsync())
                {
                    totalQty = Convert.ToInt32(reader.GetValue(0));
                    valueGrand = Convert.ToDecimal(reader.GetValue(1));
                    selectiveTax = Convert.ToDecimal(reader.GetValue(2));
                    tentativeCost = Convert.ToDecimal(reader.GetValue(3));
                    deliveryCharges = Convert.ToDecimal(reader.GetValue(4));
                    discount = Convert.ToDecimal(reader.GetValue(5));
                    // A NULL Order_Seq is returned as 0.
                    orderSeq = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6));
                    extraFeesJson = reader.IsDBNull(7) ? null : reader.GetString(7);
                }
            }

            var feeInputs = ParseTaxFeeInputsFromExtraFeesJson(extraFeesJson);
            var taxSummary = TaxCalculatorHelper.Calculate(new OrderTaxContext
            {
                ValueGrand = valueGrand,
                DeliveryCharges = deliveryCharges,
                Discount = discount,
                OutletVATPercentage = CloudRestaurantSettingsHelper.Sales_VAT_Percentage,
                CurrencyDecimals = CloudRestaurantSettingsHelper.Currency_Minor_Unit
            }, feeInputs);

            // These two stored values are computed here, not by the calculator. For example, items
            // of 20.000, delivery of 2.000 and a discount of 1.000 give 22.000 with delivery and
            // 21.000 after discount. VAT and the net values come from the calculator.
            decimal valueWithDeliveryCharges = valueGrand + deliveryCharges;
            decimal valAfterDiscount = valueWithDeliveryCharges - discount;

            using var updCmd = new SqlCommand(@"
                UPDATE OrdersMaster
                SET Order_ItemsQty = @Order_ItemsQty,
                    Value_Grand = @Value_Grand,
                    Value_With_Delivery_Charges = @Value_With_Delivery_Charges,
                    Value_After_Discount = @Value_After_Discount,
                    Tax_VAT = @Tax_VAT,
                    Value_Net = @Value_Net,
                    Value_Net_Without_VAT = @Value_Net_Without_VAT,
                    Tax_Summary_Json = @Tax_Summary_Json,
                    Order_Selective_TAX = @Order_Selective_TAX,
                    Tentative_Cost = @Tentative_Cost
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Master_ID = @Master_ID;", connection, transaction);

            updCmd.Parameters.Add("@Order_ItemsQty", SqlDbType.Int).Value = totalQty;
            // Each decimal parameter uses scale 3, with a precision between 10 and 18 digits
            // depending on the column.
            AddDecimalParam(updCmd, "@Value_Grand", 12, 3, valueGrand);
            AddDecimalParam(updCmd, "@Value_With_Delivery_Charges", 10, 3, valueWithDeliveryCharges);
            AddDecimalParam(updCmd, "@Value_After_Discount", 10, 3, valAfterDiscount);
            AddDecimalParam(updCmd, "@Tax_VAT", 12, 3, taxSummary.VATTax);
            AddDecimalParam(updCmd, "@Value_Net", 12, 3, taxSummary.TotalNetInclusive);
            AddDecimalParam(updCmd, "@Value_Net_Without_VAT", 18, 3, taxSummary.TotalVATExclusive);
            updCmd.Parameters.Add("@Tax_Summary_Json", SqlDbType.NVarChar, -1).Value = taxSummary.TaxSummaryJson;
            AddDecimalParam(updCmd, "@Order_Selective_TAX", 12, 3, selectiveTax);
            AddDecimalParam(updCmd, "@Tentative_Cost", 10, 3, tentativeCost);
            updCmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            updCmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            updCmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            updCmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
            await updCmd.ExecuteNonQueryAsync();

            // The returned net is the calculator's inclusive total, not valAfterDiscount.
            return (totalQty, valueGrand, taxSummary.TotalNetInclusive, orderSeq);
        }

        /// <summary>
        /// Adds a decimal parameter with explicit precision and scale, unlike the plain
        /// SqlDbType.Decimal parameters used in the master insert and the detail insert.
        /// </summary>
        private static void AddDecimalParam(SqlCommand cmd, string name, byte precision, byte scale, decimal value)
        {
            var param = cmd.Parameters.Add(name, SqlDbType.Decimal);
            param.Precision = precision;
            param.Scale = scale;
            param.Value = value;
        }

        /// <summary>
        /// Sets isOccupied on one dining table without checking its current value, so it never
        /// reports whether the table was free. A missing table simply updates no row. Both callers
        /// in this class pass true.
        /// </summary>
        private static async Task UpdateTableOccupancyInternalAsync(SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId, long outletId, long dtId, bool isOccupied)
        {
            using var cmd = new SqlCommand(@"

                UPDATE DinnerTables 

                SET isOccupied = @isOccupied 

                WHERE Customer_ID = @Customer_ID 

                  AND Restaurant_ID = @Restaurant_ID 

                  AND Outlet_ID = @Outlet_ID 

                  AND DT_ID = @DT_ID;", connection, transaction);

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;

            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;

            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;

            cmd.Parameters.Add("@isOccupied", SqlDbType.Bit).Value = isOccupied;

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Queues one ReadyToPrint row for a master, taking RTP_ID from the outlet's RTP_ID counter
        /// under UPDLOCK and storing it back in the same batch. Each call adds another row, so
        /// sending the same order twice queues it twice.
        /// </summary>
        private static async Task InsertReadyToPrintInternalAsync(SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId, long outletId, long masterId)
        {
            using var cmd = new SqlCommand(@"

                DECLARE @RTP_ID bigint = 0;

                SELECT @RTP_ID = Counter_Value + 1 

                FROM OutletsCounters WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)) 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'RTP_ID';

                INSERT INTO ReadyToPrint (Customer_ID, Restaurant_ID, Outlet_ID, RTP_ID, Master_ID) 

                VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, @RTP_ID, @Master_ID);

                UPDATE OutletsCounters 

                SET Counter_Value = @RTP_ID 

                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'RTP_ID';", connection, transaction);

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;

            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;

            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// True only for the two kitchen-printer modes, matched case-insensitively. Any other
        /// option, including receipt-printer mode, queues nothing. Since the settings default is
        /// "Kitchen Printers", an outlet with no settings row queues print jobs.
        /// </summary>
        private static bool ShouldQueueReadyToPrint(string printingOptions)
        {
            return printingOptions.Equals("Kitchen Printers", StringComparison.OrdinalIgnoreCase)
                || printingOptions.Equals("Mix Mode (Kitchen Printers and Tablets)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Marks every unsent detail of a master as sent, queues a print job when the mode allows,
        /// and sets the master's kitchen status. It works on the caller's connection and
        /// transaction and leaves committing to the caller. Lines already sent keep their original
        /// Sent_DateTime and Sent_By.
        /// </summary>
        internal static async Task SendOrderToKitchenAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            string sentBy,
            string? printingOptions = null,
            DateTime? dispatchTime = null)
        {
            // When no printing option is supplied, settings are read with the caller's
            // transaction, because the connection already has an open transaction.
            DateTime now = dispatchTime ?? DateTime.Now;
            if (printingOptions is null)
            {
                (printingOptions, _) = await GetGeneralSettingsInternalAsync(
                    connection,
                    transaction,
                    customerId,
                    restaurantId,
                    outletId);
            }

            using (var cmd = new SqlCommand(@"

                UPDATE OrdersDetails
                SET isSent = 1,
                    Sent_DateTime = @Sent_DateTime,
                    Sent_By = @Sent_By
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Master_ID = @Master_ID
                  AND isSent = 0;", connection, transaction))
            {
                cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                cmd.Parameters.Add("@Sent_DateTime", SqlDbType.DateTime).Value = now;
                cmd.Parameters.Add("@Sent_By", SqlDbType.NVarChar, 100).Value = sentBy ?? string.Empty;
                await cmd.ExecuteNonQueryAsync();
            }

            // A print job is queued even when no line was newly marked sent, for example when
            // every line had already been sent.
            if (ShouldQueueReadyToPrint(printingOptions))
            {
                await InsertReadyToPrintInternalAsync(connection, transaction, customerId, restaurantId, outletId, masterId);
            }

            // The kitchen status is overwritten whatever its previous value was.
            using (var cmd = new SqlCommand(@"

                UPDATE OrdersMaster
                SET Kitchen_Status = 'Under Preparation'

                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Master_ID = @Master_ID;", connection, transaction))
            {
                cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Standalone wrapper that owns the connection and transaction and uses one timestamp for
        /// every line it marks sent. It returns true after commit. Failures are rolled back and
        /// rethrown, so it never returns false.
        /// </summary>
        public static async Task<bool> SendOrderToKitchenAsync(long customerId, long restaurantId, long outletId, long masterId, string sentBy = "Cashier")
        {
            var now = DateTime.Now;

            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // Printing options are fetched here with a null transaction, before BeginTransaction,
            // and passed through so the internal overload does not query them again.
            var (printingOptions, _) = await GetGeneralSettingsInternalAsync(
                connection,
                null,
                customerId,
                restaurantId,
                outletId);

            using var transaction = connection.BeginTransaction();

            try
            {
                await SendOrderToKitchenAsync(
                    connection,
                    transaction,
                    customerId,
                    restaurantId,
                    outletId,
                    masterId,
                    sentBy,
                    printingOptions,
                    now);

                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                DebugHelper.Print($"CRITICAL ERROR in SendOrderToKitchenAsync for Master_ID {masterId}: {ex}");
                throw;
            }
        }
    }
}
