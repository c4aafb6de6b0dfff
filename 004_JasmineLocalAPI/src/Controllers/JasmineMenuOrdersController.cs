/*
 * Runs guest table ordering by QR code against the POS SQL Server database. A guest checks a table
 * and submits a cart, which is stored as a Pending row with a JSON payload; the cashier terminal
 * then lists, accepts or rejects those rows. The table check, submission and acceptance each load
 * the same occupancy snapshot: the table row, the newest non-closed order for the table, and the
 * oldest other pending buffered order. Each then applies one rule: the table belongs to the
 * session token already recorded for it. Submission prices items from the menu tables, not from
 * the client. Acceptance, by the cashier or automatically per outlet settings, goes through one
 * promotion routine that locks the buffered row, creates the POS order, optionally records an
 * online payment and closes the order, updates the table's token and marks the row Accepted.
 */
using System.Data;
using System.Text.Json;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Controllers;

/// <summary>
/// Public JasmineMenu / QR table-ordering endpoints.
/// Guests are identified by Table_Session_Token.
/// </summary>
public class JasmineMenuOrdersController : BaseApiController
{
    /// <summary>
    /// Checks table session match. Returns whether table can accept an order.
    /// </summary>
    [HttpGet("CheckTableAvailability")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> CheckTableAvailability(
        [FromQuery] long? customerId,
        [FromQuery] long? restaurantId,
        [FromQuery] long? outletId,
        [FromQuery] long dtId,
        [FromQuery] string? sessionToken)
    {
        // dtId is the only required input; zero or negative stops here before any database work. A
        // missing sessionToken is not an error: it never matches a recorded token, so any table
        // held by a session reports unavailable.
        if (dtId <= 0)
        {
            return ApiResultHelper.BadRequest(HttpContext, "dtId is required.");
        }

        // Omitted customer, restaurant or outlet IDs fall back to the configured values, the same
        // defaulting SubmitOrder, AcceptOrder and RejectOrder apply to their request bodies.
        var cid = customerId ?? AppConfig.Customer_ID;
        var rid = restaurantId ?? AppConfig.Restaurant_ID;
        var oid = outletId ?? AppConfig.Outlet_ID;

        try
        {
            using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            // No order GUID is excluded here, so every pending buffered order on the table feeds
            // the pending-token check, including one from this same guest.
            var state = await LoadTableOccupancyStateAsync(conn, cid, rid, oid, dtId);
            // A missing or inactive table is answered with 200 and isAvailable false rather than
            // an error status, unlike SubmitOrder, which returns 404 and 400 for the same cases.
            if (!state.Found)
            {
                return Ok(new { isAvailable = false, isOccupied = false, message = $"Table #{dtId} not found." });
            }

            if (!state.IsActive)
            {
                return Ok(new
                {
                    isAvailable = false,
                    isOccupied = state.IsOccupied,
                    message = $"Table {state.TableName} is currently inactive."
                });
            }

            // Blocked means a different session owns the table. Example: a table flagged occupied
            // with token 'abc' and a request carrying 'ABC' is not blocked, because the comparison
            // ignores case.
            var blocked = IsTableBlockedByAnotherSession(state, sessionToken);

            // isOccupied is wider than the DinnerTables flag: it is also true when an open order
            // exists or any guest has a pending buffered order. A guest can therefore see
            // isAvailable true together with isOccupied true when their own session holds the
            // table.
            return Ok(new
            {
                isAvailable = !blocked,
                isOccupied = state.IsOccupied || state.OpenMasterId.HasValue || !string.IsNullOrWhiteSpace(state.PendingSessionToken),
                message = blocked
                    ? "This table is currently occupied by another active session. Please ask your waiter for assistance."
                    : "Table is available."
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.CheckTableAvailability Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Builds the occupancy snapshot with three sequential queries on the caller's open connection:
    /// the table row with its section name, the newest non-closed order for the table, and the
    /// token of the oldest pending buffered order. excludeOrderGuid removes one buffered order from
    /// the pending lookup so that an order being accepted does not count against itself.
    /// </summary>
    private static async Task<TableOccupancyState> LoadTableOccupancyStateAsync(
        SqlConnection conn,
        long customerId,
        long restaurantId,
        long outletId,
        long dtId,
        Guid? excludeOrderGuid = null)
    {
        var state = new TableOccupancyState();

        const string tableSql = @"
                SELECT TOP 1
                    dt.DT_Name,
                    dt.isActive,
                    dt.isOccupied,
                    dt.Table_Session_Token,
                    ISNULL(ds.Section_Name, '') AS Section_Name
                FROM dbo.DinnerTables dt
                LEFT JOIN dbo.DinnerSections ds
                    ON ds.Customer_ID = dt.Customer_ID
                   AND ds.Restaurant_ID = dt.Restaurant_ID
                   AND ds.Outlet_ID = dt.Outlet_ID
                   AND ds.Section_ID = dt.Section_ID
                WHERE dt.Customer_ID = @Customer_ID
                  AND dt.Restaurant_ID = @Restaurant_ID
                  AND dt.Outlet_ID = @Outlet_ID
                  AND dt.DT_ID = @DT_ID;";

        using (var cmd = new SqlCommand(tableSql, conn))
        {
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;

            using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync())
            {
                // Found stays false and the master and pending queries are skipped, so callers
                // must test Found before using the other fields.
                return state;
            }

            state.Found = true;
            // DT_Name and the two flags are read without null checks, so these columns must hold
            // values; the token and section name may be NULL.
            state.TableName = rdr.GetString(0);
            state.IsActive = rdr.GetBoolean(1);
            state.IsOccupied = rdr.GetBoolean(2);
            state.ExistingToken = rdr.IsDBNull(3) ? null : rdr.GetString(3);
            state.SectionName = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
        }

        // OrdersMaster keeps DT_ID as text, which is why the table ID is bound as a string below;
        // PromoteBufferedOrderAsync writes it the same way with dtId.ToString(). Any financial
        // status other than Closed or Forced Closed counts as open, and ORDER BY Master_ID DESC
        // picks the newest.
        const string masterSql = @"
                SELECT TOP 1 Master_ID
                FROM dbo.OrdersMaster
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Order_Kind = 1
                  AND DT_ID = @DT_ID_Str
                  AND Financial_Status NOT IN (N'Closed', N'Forced Closed')
                ORDER BY Master_ID DESC;";

        using (var cmd = new SqlCommand(masterSql, conn))
        {
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            // Bound as NVarChar so the comparison is text to text; for dtId 12 the value is "12".
            cmd.Parameters.Add("@DT_ID_Str", SqlDbType.NVarChar, 50).Value = dtId.ToString();

            var masterObj = await cmd.ExecuteScalarAsync();
            // ExecuteScalar gives null when no row matches and DBNull for a NULL column; both
            // leave OpenMasterId null.
            if (masterObj != null && masterObj != DBNull.Value)
            {
                state.OpenMasterId = Convert.ToInt64(masterObj);
            }
        }

        // Ordering by Created_DateTime ascending makes the earliest pending order's token the one
        // that holds the table, so a second session submitting later is the one blocked.
        const string pendingSql = @"
                SELECT TOP 1 Table_Session_Token
                FROM dbo.JasmineMenu_ActiveOrders
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID
                  AND Status = N'Pending'
                  AND (@ExcludeGuid IS NULL OR Order_Guid <> @ExcludeGuid)
                ORDER BY Created_DateTime ASC;";

        using (var cmd = new SqlCommand(pendingSql, conn))
        {
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;
            // A null GUID is bound as DBNull, which makes the @ExcludeGuid IS NULL branch true and
            // the exclusion a no-op.
            cmd.Parameters.Add("@ExcludeGuid", SqlDbType.UniqueIdentifier).Value = (object?)excludeOrderGuid ?? DBNull.Value;

            var tokenObj = await cmd.ExecuteScalarAsync();
            if (tokenObj != null && tokenObj != DBNull.Value)
            {
                state.PendingSessionToken = tokenObj.ToString();
            }
        }

        return state;
    }

    /// <summary>
    /// Returns true when a session other than incomingToken holds the table. The table counts as
    /// held when its DinnerTables flag is set or an open master exists; then only the recorded
    /// table token passes, and a blank recorded token blocks every caller. Otherwise a pending
    /// buffered order's token holds the table. Tokens compare case-insensitively, and a null
    /// incoming token never equals a non-null stored one.
    /// </summary>
    private static bool IsTableBlockedByAnotherSession(TableOccupancyState state, string? incomingToken)
    {
        if (state.IsOccupied || state.OpenMasterId.HasValue)
        {
            // The table is occupied but has no recorded token: no session can match it, so even
            // the order's own session is refused.
            if (string.IsNullOrWhiteSpace(state.ExistingToken))
            {
                return true;
            }

            var sameToken = string.Equals(state.ExistingToken, incomingToken, StringComparison.OrdinalIgnoreCase);
            return !sameToken;
        }

        // Reached only when the table is neither flagged nor has an open order. Example: pending
        // token 'x' with incoming 'y' gives true; incoming 'x' gives false.
        if (!string.IsNullOrWhiteSpace(state.PendingSessionToken)
            && !string.Equals(state.PendingSessionToken, incomingToken, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // There is no occupancy signal and no other pending session, so the table is free.
        return false;
    }

    /// <summary>
    /// Per-request snapshot filled by LoadTableOccupancyStateAsync and read by
    /// IsTableBlockedByAnotherSession and the endpoints; a new instance is built on every call.
    /// </summary>
    private sealed class TableOccupancyState
    {
        public bool Found { get; set; }
        public bool IsActive { get; set; }
        public bool IsOccupied { get; set; }
        /// <summary>
        /// Token stored on DinnerTables; UpdateTableSessionTokenAsync sets it and
        /// ReleaseTableSessionAsync clears it.
        /// </summary>
        public string? ExistingToken { get; set; }
        /// <summary>
        /// Newest OrdersMaster row for this table whose status is not Closed or Forced Closed; null
        /// when there is none.
        /// </summary>
        public long? OpenMasterId { get; set; }
        /// <summary>
        /// Token of the oldest Pending buffered order other than the excluded GUID; null when there
        /// is none.
        /// </summary>
        public string? PendingSessionToken { get; set; }
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// Empty when the table has no matching section.
        /// </summary>
        public string SectionName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Guest submits a cart (initial order). Respects Auto_Acknowledge settings per JasmineMenu_Settings.
    /// </summary>
    [HttpPost("SubmitOrder")]
    [ProducesResponseType(typeof(JasmineMenuSubmitOrderResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> SubmitOrder([FromBody] JasmineMenuSubmitOrderRequest request)
    {
        // Order_Guid is the idempotency key and must be non-empty. The session token is required
        // because it decides table ownership below.
        if (request == null || request.Order_Guid == Guid.Empty || request.DT_ID <= 0 || string.IsNullOrWhiteSpace(request.Table_Session_Token))
        {
            return ApiResultHelper.BadRequest(HttpContext, "Order_Guid, DT_ID, and Table_Session_Token are required.");
        }

        // An empty cart fails here. A cart whose items all fail to resolve fails later, after the
        // menu lookups.
        if (request.Items == null || request.Items.Count == 0)
        {
            return ApiResultHelper.BadRequest(HttpContext, "At least one item is required.");
        }

        var customerId = request.Customer_ID ?? AppConfig.Customer_ID;
        var restaurantId = request.Restaurant_ID ?? AppConfig.Restaurant_ID;
        var outletId = request.Outlet_ID ?? AppConfig.Outlet_ID;

        try
        {
            using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            // Settings are looked up by restaurant only. A disabled outlet, or an unpaid order
            // when pay-at-table is off, ends the request before any row is written.
            var settings = await TableSideOrderingSettingsHelper.GetSettingsAsync(restaurantId);
            if (!settings.IsEnabled)
            {
                return BadRequest(new ProblemDetails { Status = 400, Title = "Disabled", Detail = "JasmineMenu table ordering is disabled for this outlet." });
            }

            if (!request.Is_Paid && !settings.Allow_Pay_At_Table)
            {
                return BadRequest(new ProblemDetails { Status = 400, Title = "Online Payment Required", Detail = "Pay-at-Table is not enabled for this outlet." });
            }

            // Idempotency check: skip if Order_Guid already exists in JasmineMenu_ActiveOrders
            using (var cmdDup = new SqlCommand(
                @"SELECT TOP 1 Total_Amount, Master_ID, Status
                        FROM dbo.JasmineMenu_ActiveOrders
                        WHERE Customer_ID = @Customer_ID
                          AND Restaurant_ID = @Restaurant_ID
                          AND Outlet_ID = @Outlet_ID
                          AND Order_Guid = @Order_Guid", conn))
            {
                cmdDup.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdDup.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdDup.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdDup.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = request.Order_Guid;

                using var rdrDup = await cmdDup.ExecuteReaderAsync();
                // A repeat submission returns the stored Total_Amount and Master_ID (0 until
                // accepted) without re-checking the table or re-pricing. It reports Action
                // Duplicate whatever the stored Status is.
                if (await rdrDup.ReadAsync())
                {
                    var netVal = rdrDup.GetDecimal(0);
                    var masterIdVal = rdrDup.IsDBNull(1) ? 0L : rdrDup.GetInt64(1);
                    var statusVal = rdrDup.IsDBNull(2) ? "Pending" : rdrDup.GetString(2);

                    return Ok(new JasmineMenuSubmitOrderResponse
                    {
                        Status = "OK",
                        Action = "Duplicate",
                        Order_Guid = request.Order_Guid,
                        Master_ID = masterIdVal,
                        Value_Net = netVal,
                        Message = $"Order already buffered (Status: {statusVal})."
                    });
                }
            }

            // Excluding this order's GUID changes nothing at this point, since the duplicate check
            // above found no row with it.
            var state = await LoadTableOccupancyStateAsync(conn, customerId, restaurantId, outletId, request.DT_ID, request.Order_Guid);
            if (!state.Found)
            {
                // Unlike CheckTableAvailability, a missing table is 404 here and an inactive one
                // is 400.
                return ApiResultHelper.NotFound(HttpContext, $"Table #{request.DT_ID} not found.");
            }

            if (!state.IsActive)
            {
                return ApiResultHelper.BadRequest(HttpContext, $"Table #{request.DT_ID} is inactive.");
            }

            var tableName = state.TableName;
            var sectionName = state.SectionName;

            // 409 when another session holds the table. The guest's own earlier pending orders do
            // not block, because their token matches.
            if (IsTableBlockedByAnotherSession(state, request.Table_Session_Token))
            {
                return Conflict(new ProblemDetails
                {
                    Status = 409,
                    Title = "Table Session Mismatch",
                    Detail = "This table is currently occupied by another active session. Please ask your waiter."
                });
            }

            // Prices come from the menu tables; only item IDs, quantities, remarks and add-on IDs
            // are taken from the client. The list holds one entry per unit.
            var resolvedItems = await ResolveOrderItemsAsync(conn, customerId, restaurantId, request.Items);
            if (resolvedItems.Count == 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "No valid menu items could be resolved.");
            }

            // A client-supplied order number is trimmed and kept. Otherwise one is built from the
            // UTC clock, year down to second, behind a JM- prefix. Order_Guid, not this number,
            // identifies the buffered row.
            var orderNo = string.IsNullOrWhiteSpace(request.Order_Number)
                ? $"JM-{DateTime.UtcNow:yyyyMMddHHmmss}"
                : request.Order_Number.Trim();

            // Every resolved entry has quantity 1, so this is the sum of per-unit taxed prices.
            // Example: an item taxed at 10 with a 2 add-on, ordered 3 times, gives three entries
            // at 12 and a total of 36.
            var totalTaxed = resolvedItems.Sum(x => x.Ordered_Item_TaxedPrice * x.Ordered_Item_Qty);
            // Zero or negative tips become 0.
            var orderTips = request.Order_Tips > 0 ? request.Order_Tips : 0m;
            var customerName = string.IsNullOrWhiteSpace(request.Customer_Name) ? "Table Guest" : request.Customer_Name.Trim();
            var customerPhone = (request.Customer_Phone ?? "").Trim();
            var customerEmail = (request.Customer_Email ?? "").Trim();

            // This payload is what GetPending and AcceptOrder read back through
            // BufferedOrderPayload. MasterRemarks, OrderTips and Items must keep these exact
            // names, or the cashier side loses the remarks, the tips or the items. The other
            // properties are serialized but not read back there.
            var payloadJson = JsonSerializer.Serialize(new
            {
                request.Order_Guid,
                Order_Number = orderNo,
                DT_ID = request.DT_ID,
                Table_Name = tableName,
                Section_Name = sectionName,
                Table_Session_Token = request.Table_Session_Token.Trim(),
                Customer_Name = customerName,
                Customer_Phone = customerPhone,
                Customer_Email = customerEmail,
                MasterRemarks = request.Master_Remarks ?? "",
                OrderTips = orderTips,
                request.Is_Paid,
                Payment_Provider = request.Payment_Provider ?? "",
                Payment_Reference = request.Payment_Reference ?? "",
                Total_Amount = totalTaxed,
                Items = resolvedItems
            });

            // The row starts Pending with no Master_ID, and promotion later sets both. The Status
            // text is compared by AcceptOrder, RejectOrder and the claim in
            // PromoteBufferedOrderAsync.
            using (var cmdInsert = new SqlCommand(@"
                        INSERT INTO dbo.JasmineMenu_ActiveOrders (
                            Customer_ID, Restaurant_ID, Outlet_ID, Order_Guid, Order_Number,
                            DT_ID, Table_Name, Section_Name, Table_Session_Token,
                            Customer_Name, Customer_Phone, Customer_Email,
                            Is_Paid, Payment_Provider, Payment_Reference, Total_Amount,
                            Status, Master_ID, Order_Payload_Json
                        )
                        VALUES (
                            @Customer_ID, @Restaurant_ID, @Outlet_ID, @Order_Guid, @Order_Number,
                            @DT_ID, @Table_Name, @Section_Name, @Table_Session_Token,
                            @Customer_Name, @Customer_Phone, @Customer_Email,
                            @Is_Paid, @Payment_Provider, @Payment_Reference, @Total_Amount,
                            N'Pending', NULL, @Order_Payload_Json
                        );", conn))
            {
                cmdInsert.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdInsert.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdInsert.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdInsert.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = request.Order_Guid;
                cmdInsert.Parameters.Add("@Order_Number", SqlDbType.NVarChar, 60).Value = orderNo;
                cmdInsert.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = request.DT_ID;
                cmdInsert.Parameters.Add("@Table_Name", SqlDbType.NVarChar, 100).Value = tableName;
                // sectionName is "" rather than null when the table has no section, so an empty
                // string is stored.
                cmdInsert.Parameters.Add("@Section_Name", SqlDbType.NVarChar, 100).Value = (object?)sectionName ?? DBNull.Value;
                cmdInsert.Parameters.Add("@Table_Session_Token", SqlDbType.NVarChar, 100).Value = request.Table_Session_Token.Trim();
                cmdInsert.Parameters.Add("@Customer_Name", SqlDbType.NVarChar, 200).Value = customerName;
                cmdInsert.Parameters.Add("@Customer_Phone", SqlDbType.NVarChar, 50).Value = customerPhone;
                cmdInsert.Parameters.Add("@Customer_Email", SqlDbType.NVarChar, 200).Value = customerEmail;
                cmdInsert.Parameters.Add("@Is_Paid", SqlDbType.Bit).Value = request.Is_Paid;
                // Absent payment fields are stored as NULL in the columns, whereas the JSON
                // payload holds empty strings for them.
                cmdInsert.Parameters.Add("@Payment_Provider", SqlDbType.NVarChar, 30).Value = (object?)request.Payment_Provider ?? DBNull.Value;
                cmdInsert.Parameters.Add("@Payment_Reference", SqlDbType.NVarChar, 100).Value = (object?)request.Payment_Reference ?? DBNull.Value;
                cmdInsert.Parameters.Add("@Total_Amount", SqlDbType.Decimal).Value = totalTaxed;
                cmdInsert.Parameters.Add("@Order_Payload_Json", SqlDbType.NVarChar, -1).Value = payloadJson;

                await cmdInsert.ExecuteNonQueryAsync();
            }

            // Auto-acknowledge is chosen separately for paid and unpaid orders. Example: with
            // Auto_Acknowledge_Paid on and Auto_Acknowledge_Unpaid off, a paid order is promoted
            // now, while the same order unpaid stays buffered for the cashier.
            var shouldAutoAck = (request.Is_Paid && settings.Auto_Acknowledge_Paid)
                || (!request.Is_Paid && settings.Auto_Acknowledge_Unpaid);

            if (shouldAutoAck)
            {
                // Promotion runs within this request, with the freshly resolved items and
                // "Auto-Acknowledge" as the acknowledging user. The buffered row inserted above is
                // the row it locks and marks Accepted.
                var autoResult = await PromoteBufferedOrderAsync(
                    conn,
                    customerId,
                    restaurantId,
                    outletId,
                    request.Order_Guid,
                    orderNo,
                    request.DT_ID,
                    tableName,
                    sectionName,
                    request.Table_Session_Token.Trim(),
                    customerName,
                    customerPhone,
                    customerEmail,
                    request.Is_Paid,
                    request.Master_Remarks,
                    orderTips,
                    resolvedItems,
                    settings,
                    "Auto-Acknowledge");

                // Action comes from the promotion: Accepted, AcceptedAndClosed, or AlreadyAccepted
                // if another acceptance finished first.
                return Ok(new JasmineMenuSubmitOrderResponse
                {
                    Status = "OK",
                    Action = autoResult.Action,
                    Order_Guid = request.Order_Guid,
                    Master_ID = autoResult.Master_ID,
                    Order_Seq = autoResult.Order_Seq,
                    Value_Net = autoResult.Value_Net,
                    Message = $"Order auto-acknowledged in POS (#{autoResult.Master_ID})."
                });
            }

            // A buffered order has no POS master yet, so Master_ID and Order_Seq are 0 and
            // Value_Net is the locally computed taxed total.
            return Ok(new JasmineMenuSubmitOrderResponse
            {
                Status = "OK",
                Action = "Buffered",
                Order_Guid = request.Order_Guid,
                Master_ID = 0,
                Order_Seq = 0,
                Value_Net = totalTaxed,
                Message = "Table order buffered in JasmineMenu_ActiveOrders."
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.SubmitOrder Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Turns client cart lines into priced OrderItemDto entries, running one query per item and one
    /// per add-on on the shared connection. A line with a non-positive Item_ID, or an ID not found
    /// for this customer and restaurant, is dropped without error, and so is an unknown add-on ID.
    /// The result can therefore be shorter than the input, or empty. Each unit of quantity becomes
    /// its own entry.
    /// </summary>
    private static async Task<List<OrderItemDto>> ResolveOrderItemsAsync(
        SqlConnection conn,
        long customerId,
        long restaurantId,
        List<JasmineMenuOrderItemInput> inputs)
    {
        var result = new List<OrderItemDto>();

        foreach (var input in inputs)
        {
            if (input.Item_ID <= 0)
            {
                continue;
            }

            // A quantity of zero or less is treated as 1.
            var qty = input.Qty > 0 ? input.Qty : 1;
            OrderItemDto? dto = null;

            // An empty secondary name falls back to the primary name, and missing prices,
            // accounts, category and station become 0. TOP 1 keeps a single row when the joins
            // match more than one category or station.
            const string itemSql = @"
                SELECT TOP 1
                    mi.Category_Kind,
                    ISNULL(mic.Category_ID, 0) AS Category_ID,
                    mi.Item_Name_PL,
                    ISNULL(NULLIF(mi.Item_Name_SL, ''), mi.Item_Name_PL) AS Item_Name_SL,
                    ISNULL(mi.Cost, 0) AS Cost,
                    ISNULL(mi.Price, 0) AS Price,
                    ISNULL(mi.Taxed_Price, 0) AS Taxed_Price,
                    ISNULL(mi.Revenue_Account, 0) AS Revenue_Account,
                    ISNULL(mi.Cost_Account, 0) AS Cost_Account,
                    ISNULL(mis.Station_ID, 0) AS Station_ID
                FROM dbo.MenusItems mi
                LEFT JOIN dbo.MenusItemsInCategories mic
                    ON mic.Customer_ID = mi.Customer_ID
                   AND mic.Restaurant_ID = mi.Restaurant_ID
                   AND mic.Menu_ID = mi.Menu_ID
                   AND mic.Item_ID = mi.Item_ID
                LEFT JOIN dbo.MenusItemsInStations mis
                    ON mis.Customer_ID = mi.Customer_ID
                   AND mis.Restaurant_ID = mi.Restaurant_ID
                   AND mis.Item_ID = mi.Item_ID
                WHERE mi.Customer_ID = @Customer_ID
                  AND mi.Restaurant_ID = @Restaurant_ID
                  AND mi.Item_ID = @Item_ID";

            using (var cmd = new SqlCommand(itemSql, conn))
            {
                cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@Item_ID", SqlDbType.BigInt).Value = input.Item_ID;

                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    dto = new OrderItemDto
                    {
                        Menu_Category_Kind = rdr.IsDBNull(0) ? "Normal" : rdr.GetString(0),
                        Menu_Category_ID = rdr.GetInt64(1),
                        Menu_Item_ID = input.Item_ID,
                        Menu_Item_Name_PL = rdr.GetString(2),
                        Menu_Item_Name_SL = rdr.GetString(3),
                        Ordered_Item_Cost = rdr.GetDecimal(4),
                        Ordered_Item_Price = rdr.GetDecimal(5),
                        Ordered_Item_TaxedPrice = rdr.GetDecimal(6),
                        Ordered_Item_Qty = qty,
                        Ordered_Item_Instructions = input.Remarks,
                        Revenue_Account = rdr.GetInt64(7),
                        Cost_Account = rdr.GetInt64(8),
                        Station_ID = rdr.GetInt64(9)
                    };
                }
            }

            if (dto == null)
            {
                continue;
            }

            // Add-on prices are summed only for IDs that exist. IDs are joined with commas and
            // names with '#'. Example: add-ons 5 and 9 priced 1.50 and 0.50 give IDs "5,9" and add
            // 2.00.
            if (input.AddOn_IDs != null && input.AddOn_IDs.Count > 0)
            {
                var ids = new List<string>();
                var namesPl = new List<string>();
                var namesSl = new List<string>();
                decimal addonsTotal = 0m;

                foreach (var addonId in input.AddOn_IDs)
                {
                    const string addonSql = @"
                SELECT TOP 1 AddOn_Name_PL, ISNULL(NULLIF(AddOn_Name_SL, ''), AddOn_Name_PL) AS AddOn_Name_SL, ISNULL(Price, 0) AS Price
                FROM dbo.MenusAddOns
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND AddOn_ID = @AddOn_ID";

                    using var cmd = new SqlCommand(addonSql, conn);
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    cmd.Parameters.Add("@AddOn_ID", SqlDbType.BigInt).Value = addonId;

                    using var rdr = await cmd.ExecuteReaderAsync();
                    if (await rdr.ReadAsync())
                    {
                        ids.Add(addonId.ToString());
                        namesPl.Add(rdr.GetString(0));
                        namesSl.Add(rdr.GetString(1));
                        addonsTotal += rdr.GetDecimal(2);
                    }
                }

                // If none of the requested add-ons exist, the item keeps its base prices and empty
                // add-on fields.
                if (ids.Count > 0)
                {
                    dto.Ordered_Item_AddOns_IDs = string.Join(",", ids);
                    dto.Ordered_Item_AddOns_Names_PL = string.Join("#", namesPl);
                    dto.Ordered_Item_AddOns_Names_SL = string.Join("#", namesSl);
                    // The untaxed and taxed unit prices both grow by the same raw add-on price.
                    // Example: Price 8 and Taxed_Price 10 with add-ons worth 2 become 10 and 12.
                    dto.Ordered_Item_Price += addonsTotal;
                    // TaxedPrice also includes the add-on total
                    dto.Ordered_Item_TaxedPrice += addonsTotal;
                }
            }

            // Expand quantity into one row per unit
            var loops = dto.Ordered_Item_Qty > 0 ? dto.Ordered_Item_Qty : 1;
            // Quantity is set to 1 before the loop, and the same OrderItemDto instance is added
            // once per unit, so the list holds repeated references to one object. Example:
            // quantity 3 yields three entries, each reading quantity 1.
            dto.Ordered_Item_Qty = 1;
            for (int i = 0; i < loops; i++)
            {
                result.Add(dto);
            }
        }

        return result;
    }

    /// <summary>
    /// Lists buffered orders awaiting ePOS cashier acknowledgement.
    /// </summary>
    [HttpGet("Pending")]
    [ProducesResponseType(typeof(List<JasmineMenuPendingOrderDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetPending()
    {
        // Uses only the configured customer, restaurant and outlet, unlike the POST endpoints,
        // which accept them from the body.
        var customerId = AppConfig.Customer_ID;
        var restaurantId = AppConfig.Restaurant_ID;
        var outletId = AppConfig.Outlet_ID;

        try
        {
            var list = new List<JasmineMenuPendingOrderDto>();

            using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            // Only Pending rows are listed, oldest first, the same order in which the
            // pending-token check decides which session owns a table.
            using var cmd = new SqlCommand(@"
                    SELECT
                        Order_Guid, Order_Number, DT_ID, Table_Name, Section_Name,
                        Table_Session_Token, Customer_Name, Customer_Phone, Customer_Email,
                        Is_Paid, Payment_Provider, Payment_Reference, Total_Amount,
                        Status, Created_DateTime, Order_Payload_Json
                    FROM dbo.JasmineMenu_ActiveOrders
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Status = N'Pending'
                    ORDER BY Created_DateTime ASC;", conn);

            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // A NULL payload is read as an empty object, which gives no remarks and an empty
                // item list rather than an error.
                var payloadJson = rdr.IsDBNull(15) ? "{}" : rdr.GetString(15);
                // Only MasterRemarks and Items are taken from the payload; every other field of
                // the DTO comes from the table columns.
                var payload = JsonSerializer.Deserialize<BufferedOrderPayload>(payloadJson, jsonOpts);

                list.Add(new JasmineMenuPendingOrderDto
                {
                    Order_Guid = rdr.GetGuid(0),
                    Order_Number = rdr.GetString(1),
                    DT_ID = rdr.GetInt64(2),
                    Table_Name = rdr.GetString(3),
                    Section_Name = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                    Table_Session_Token = rdr.GetString(5),
                    Customer_Name = rdr.IsDBNull(6) ? "" : rdr.GetString(6),
                    Customer_Phone = rdr.IsDBNull(7) ? "" : rdr.GetString(7),
                    Customer_Email = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                    Is_Paid = rdr.GetBoolean(9),
                    Payment_Provider = rdr.IsDBNull(10) ? "" : rdr.GetString(10),
                    Payment_Reference = rdr.IsDBNull(11) ? "" : rdr.GetString(11),
                    Total_Amount = rdr.GetDecimal(12),
                    Status = rdr.GetString(13),
                    Created_DateTime = rdr.GetDateTime(14),
                    Master_Remarks = payload?.MasterRemarks ?? "",
                    Items = payload?.Items ?? new List<OrderItemDto>()
                });
            }

            return Ok(list);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.GetPending Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Ack from ePOS: promote buffered order into OrdersMaster/OrdersDetails.
    /// </summary>
    [HttpPost("Accept")]
    [ProducesResponseType(typeof(JasmineMenuAcknowledgeResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> AcceptOrder([FromBody] JasmineMenuAcknowledgeRequest request)
    {
        // Order_Guid selects the buffered row, within the given or configured customer, restaurant
        // and outlet.
        if (request == null || request.Order_Guid == Guid.Empty)
        {
            return ApiResultHelper.BadRequest(HttpContext, "Order_Guid is required.");
        }

        var customerId = request.Customer_ID ?? AppConfig.Customer_ID;
        var restaurantId = request.Restaurant_ID ?? AppConfig.Restaurant_ID;
        var outletId = request.Outlet_ID ?? AppConfig.Outlet_ID;
        // The acknowledging user defaults to "ePOS Cashier". It is recorded as Acknowledged_By
        // and, for paid orders, as the payment's cashier.
        var userName = string.IsNullOrWhiteSpace(request.User_Name) ? "ePOS Cashier" : request.User_Name.Trim();

        try
        {
            using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            // The reader below is confined to its block and its values are copied into these
            // locals, because further commands run on this connection. Without MARS, a connection
            // cannot run another command while a reader is open.
            long dtId = 0;
            string tableName = "";
            string sectionName = "";
            string sessionToken = "";
            string orderNo = "";
            string customerName = "";
            string customerPhone = "";
            string customerEmail = "";
            string status = "";
            bool isPaid = false;
            decimal totalAmountStored = 0m;
            long? existingMasterId = null;
            string payloadJson = "{}";

            const string loadSql = @"
                    SELECT TOP 1
                        DT_ID, Table_Name, Section_Name, Table_Session_Token, Order_Number,
                        Customer_Name, Customer_Phone, Customer_Email, Is_Paid, Total_Amount,
                        Status, Master_ID, Order_Payload_Json
                    FROM dbo.JasmineMenu_ActiveOrders
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Order_Guid = @Order_Guid;";

            using (var cmdLoad = new SqlCommand(loadSql, conn))
            {
                cmdLoad.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdLoad.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdLoad.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdLoad.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = request.Order_Guid;

                using var rdr = await cmdLoad.ExecuteReaderAsync();
                if (!await rdr.ReadAsync())
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Buffered order {request.Order_Guid} not found.");
                }

                dtId = rdr.GetInt64(0);
                tableName = rdr.GetString(1);
                sectionName = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                sessionToken = rdr.GetString(3);
                orderNo = rdr.GetString(4);
                // A NULL customer name becomes "Table Guest", the same default SubmitOrder
                // applies.
                customerName = rdr.IsDBNull(5) ? "Table Guest" : rdr.GetString(5);
                customerPhone = rdr.IsDBNull(6) ? "" : rdr.GetString(6);
                customerEmail = rdr.IsDBNull(7) ? "" : rdr.GetString(7);
                isPaid = rdr.GetBoolean(8);
                totalAmountStored = rdr.GetDecimal(9);
                status = rdr.GetString(10);
                existingMasterId = rdr.IsDBNull(11) ? null : rdr.GetInt64(11);
                payloadJson = rdr.IsDBNull(12) ? "{}" : rdr.GetString(12);
            }

            // An already accepted order returns 200 with its stored Master_ID, so repeating the
            // call creates no second POS order.
            if (string.Equals(status, "Accepted", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new JasmineMenuAcknowledgeResponse
                {
                    Status = "OK",
                    Action = "AlreadyAccepted",
                    Order_Guid = request.Order_Guid,
                    Master_ID = existingMasterId ?? 0,
                    Value_Net = totalAmountStored,
                    Message = "Order was already accepted."
                });
            }

            // Any other non-Pending status, such as Rejected, is refused with 400.
            if (!string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return ApiResultHelper.BadRequest(HttpContext, $"Order cannot be accepted from status '{status}'.");
            }

            // The items are the priced entries saved at submission and are not re-read from the
            // menu, so menu price changes after submission do not alter the order.
            var payload = JsonSerializer.Deserialize<BufferedOrderPayload>(payloadJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var items = payload?.Items ?? new List<OrderItemDto>();

            if (items.Count == 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Buffered order contains no items.");
            }

            // Settings are read again here, so auto-print, payment account and auto-close follow
            // their values at acknowledgement time, not at submission.
            var settings = await TableSideOrderingSettingsHelper.GetSettingsAsync(restaurantId);

            // Excluding this order's GUID stops its own pending row from counting. The ownership
            // check still runs, because another session may have taken the table since submission.
            var state = await LoadTableOccupancyStateAsync(conn, customerId, restaurantId, outletId, dtId, request.Order_Guid);
            if (IsTableBlockedByAnotherSession(state, sessionToken))
            {
                return Conflict(new ProblemDetails
                {
                    Status = 409,
                    Title = "Table Session Mismatch",
                    Detail = "This table is currently occupied by another active session."
                });
            }

            // Remarks and tips come from the payload, and tips default to 0 when the payload lacks
            // them.
            var promote = await PromoteBufferedOrderAsync(
                conn,
                customerId,
                restaurantId,
                outletId,
                request.Order_Guid,
                orderNo,
                dtId,
                tableName,
                sectionName,
                sessionToken,
                customerName,
                customerPhone,
                customerEmail,
                isPaid,
                payload?.MasterRemarks,
                payload?.OrderTips ?? 0m,
                items,
                settings,
                userName);

            // If a concurrent accept won the claim, promote.Action is AlreadyAccepted with that
            // Master_ID, while Order_Seq and Value_Net are 0.
            return Ok(new JasmineMenuAcknowledgeResponse
            {
                Status = "OK",
                Action = promote.Action,
                Order_Guid = request.Order_Guid,
                Master_ID = promote.Master_ID,
                Order_Seq = promote.Order_Seq,
                Value_Net = promote.Value_Net,
                Message = $"Order accepted in POS (#{promote.Master_ID})."
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.AcceptOrder Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Ack from ePOS: reject buffered order (unpaid pending only).
    /// </summary>
    [HttpPost("Reject")]
    [ProducesResponseType(typeof(JasmineMenuAcknowledgeResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RejectOrder([FromBody] JasmineMenuAcknowledgeRequest request)
    {
        if (request == null || request.Order_Guid == Guid.Empty)
        {
            return ApiResultHelper.BadRequest(HttpContext, "Order_Guid is required.");
        }

        var customerId = request.Customer_ID ?? AppConfig.Customer_ID;
        var restaurantId = request.Restaurant_ID ?? AppConfig.Restaurant_ID;
        var outletId = request.Outlet_ID ?? AppConfig.Outlet_ID;
        var userName = string.IsNullOrWhiteSpace(request.User_Name) ? "ePOS Cashier" : request.User_Name.Trim();
        // The reason defaults to a fixed text; it is stored on the row and passed to the guest
        // notification.
        var reason = string.IsNullOrWhiteSpace(request.Reject_Reason) ? "Rejected by restaurant." : request.Reject_Reason.Trim();

        try
        {
            using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            string status = "";
            string orderNo = "";
            string customerEmail = "";
            bool isPaid = false;

            const string checkSql = @"
                    SELECT TOP 1 Status, Is_Paid, Order_Number, Customer_Email
                    FROM dbo.JasmineMenu_ActiveOrders
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Order_Guid = @Order_Guid;";

            using (var cmdCheck = new SqlCommand(checkSql, conn))
            {
                cmdCheck.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdCheck.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdCheck.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdCheck.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = request.Order_Guid;

                using var rdr = await cmdCheck.ExecuteReaderAsync();
                if (!await rdr.ReadAsync())
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Buffered order {request.Order_Guid} not found.");
                }

                status = rdr.GetString(0);
                isPaid = rdr.GetBoolean(1);
                orderNo = rdr.GetString(2);
                customerEmail = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
            }

            // A repeated reject returns 200 with Action AlreadyRejected and changes nothing.
            if (string.Equals(status, "Rejected", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new JasmineMenuAcknowledgeResponse
                {
                    Status = "OK",
                    Action = "AlreadyRejected",
                    Order_Guid = request.Order_Guid,
                    Message = "Order was already rejected."
                });
            }

            // Accepted, or any other non-Pending status, is refused with 400.
            if (!string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return ApiResultHelper.BadRequest(HttpContext, $"Order cannot be rejected from status '{status}'.");
            }

            // Only unpaid Pending orders get past this point to the update below.
            if (isPaid)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Paid orders cannot be rejected.");
            }

            // GETDATE stamps the acknowledgement with the database server's clock.
            const string rejectSql = @"
                    UPDATE dbo.JasmineMenu_ActiveOrders
                    SET Status = N'Rejected',
                        Reject_Reason = @Reject_Reason,
                        Acknowledged_DateTime = GETDATE(),
                        Acknowledged_By = @User_Name
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Order_Guid = @Order_Guid;";

            using (var cmdReject = new SqlCommand(rejectSql, conn))
            {
                cmdReject.Parameters.Add("@Reject_Reason", SqlDbType.NVarChar, 300).Value = reason;
                cmdReject.Parameters.Add("@User_Name", SqlDbType.NVarChar, 100).Value = userName;
                cmdReject.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdReject.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdReject.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdReject.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = request.Order_Guid;

                await cmdReject.ExecuteNonQueryAsync();
            }

            // Called without await; the method only logs and returns a completed task.
            NotifyGuestAsync(customerEmail, orderNo, "Rejected", 0, reason);

            return Ok(new JasmineMenuAcknowledgeResponse
            {
                Status = "OK",
                Action = "Rejected",
                Order_Guid = request.Order_Guid,
                Message = "Order rejected."
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.RejectOrder Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Returns JasmineMenu settings for ePOS poller (acknowledgement behaviour, notifications).
    /// </summary>
    [HttpGet("Settings")]
    [ProducesResponseType(typeof(JasmineMenuSettingsDto), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSettings()
    {
        // Returns the same settings object that SubmitOrder, AcceptOrder and the promotion read,
        // for the configured restaurant.
        try
        {
            var settings = await TableSideOrderingSettingsHelper.GetSettingsAsync(AppConfig.Restaurant_ID);
            return Ok(settings);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineMenuOrdersController.GetSettings Error: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Converts a buffered order into a POS order and returns the action, master ID, order sequence
    /// and net value. The steps run in a fixed order. First it claims the buffered row under a lock
    /// on a second connection, then creates the master and details through OrdersManagementHelper.
    /// For paid orders it inserts an online payment and optionally closes the order. It then
    /// releases the table or stamps it with the session token, and finally marks the row Accepted
    /// on the locking transaction and commits.
    /// </summary>
    private static async Task<(string Action, long Master_ID, long Order_Seq, decimal Value_Net)> PromoteBufferedOrderAsync(
        SqlConnection conn,
        long customerId,
        long restaurantId,
        long outletId,
        Guid orderGuid,
        string orderNo,
        long dtId,
        string tableName,
        string? sectionName,
        string sessionToken,
        string customerName,
        string customerPhone,
        string customerEmail,
        bool isPaid,
        string? masterRemarks,
        decimal orderTips,
        List<OrderItemDto> items,
        JasmineMenuSettingsDto settings,
        string userName)
    {
        // The buffered row stays locked until this promotion has marked it Accepted, so a
        // concurrent accept of the same order waits here and then finds it accepted.
        await using var claimConn = new SqlConnection(AppConfig.POSConnString);
        await claimConn.OpenAsync();
        // The claim needs its own connection because the caller's connection opens its own
        // transactions below, and a SqlConnection holds only one transaction at a time.
        await using var claimTx = (SqlTransaction)await claimConn.BeginTransactionAsync();
        using (var cmdClaim = new SqlCommand(
            @"SELECT Status, Master_ID FROM dbo.JasmineMenu_ActiveOrders WITH (UPDLOCK, HOLDLOCK)
                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Order_Guid = @Order_Guid;", claimConn, claimTx))
        {
            cmdClaim.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmdClaim.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmdClaim.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmdClaim.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = orderGuid;
            using var rdrClaim = await cmdClaim.ExecuteReaderAsync();
            // A row already past Pending stops the promotion, which reports AlreadyAccepted with
            // the stored Master_ID. When no row is found, the promotion continues.
            if (await rdrClaim.ReadAsync() && !string.Equals(rdrClaim.GetString(0), "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return ("AlreadyAccepted", rdrClaim.IsDBNull(1) ? 0L : rdrClaim.GetInt64(1), 0L, 0m);
            }
        }

        // Tips are clamped at 0. The kitchen status is Sent, and the order goes to the kitchen,
        // only when Auto_Print is on. The pay option is Online Payment for paid orders and Pending
        // otherwise. DT_ID is passed as text, matching the OrdersMaster lookup in
        // LoadTableOccupancyStateAsync. The result's Master_ID, Working_Date, Order_Seq and
        // Value_Net drive the payment and the returned tuple.
        var createResult = await OrdersManagementHelper.CreateOrderWithDetailsAsync(new CreateOrderWithDetailsRequest
        {
            Customer_ID = customerId,
            Restaurant_ID = restaurantId,
            Outlet_ID = outletId,
            Order_Kind = OrderKinds.DineIn,
            Order_Origin = 3,
            Waiter_Name = "JasmineMenu QR",
            DT_ID = dtId.ToString(),
            Order_Covers = 1,
            Order_Upper_Line = sectionName ?? string.Empty,
            Order_Downer_Line = tableName,
            Master_Remarks = masterRemarks,
            Order_Tips = orderTips > 0 ? orderTips : 0,
            Kitchen_Status = settings.Auto_Print ? "Sent" : "New",
            Financial_Status = "Open",
            Order_PayOption = isPaid ? "Online Payment" : "Pending",
            DC_Customer_Name = customerName,
            DC_Customer_Mobile = customerPhone,
            DC_Customer_Email = customerEmail,
            SendToKitchen = settings.Auto_Print,
            Items = items
        });

        if (isPaid)
        {
            // The payment posts to the configured AR account, and a blank account name becomes
            // "Online Payment".
            var arAccountId = settings.AR_Account_ID;
            var arAccountName = string.IsNullOrWhiteSpace(settings.AR_Account_Name) ? "Online Payment" : settings.AR_Account_Name.Trim();

            // The next payment number is the outlet's counter plus one. Example: counter 41 gives
            // Payment_ID 42, and the counter becomes 42. With no counter row, Payment_ID is 1 and
            // a row is created at 0, which the final update raises to 1.
            const string payInsert = @"
                    DECLARE @Payment_ID bigint;
                    SELECT @Payment_ID = Counter_Value + 1
                    FROM dbo.OutletsCounters WITH (UPDLOCK)
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'Payment_ID';

                    IF @Payment_ID IS NULL
                    BEGIN
                        SET @Payment_ID = 1;
                        INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value)
                        VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, 'Payment_ID', 0);
                    END

                    IF @Payment_ID IS NOT NULL
                    BEGIN
                        INSERT INTO dbo.OrdersPayments
                            (Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Payment_ID, Working_Date, Order_PayOption, Account_ID, Account_Name, Amount, Cashier_Name)
                        VALUES
                            (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Master_ID, @Payment_ID, @Working_Date, N'Online Payment', @Account_ID, @Account_Name, @Amount, @Cashier_Name);

                        UPDATE dbo.OutletsCounters
                        SET Counter_Value = @Payment_ID
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'Payment_ID';
                    END";

            using (var cmdPay = new SqlCommand(payInsert, conn))
            {
                cmdPay.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                cmdPay.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                cmdPay.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                cmdPay.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = createResult.Master_ID;
                cmdPay.Parameters.Add("@Working_Date", SqlDbType.DateTime).Value = createResult.Working_Date;
                cmdPay.Parameters.Add("@Account_ID", SqlDbType.BigInt).Value = arAccountId;
                cmdPay.Parameters.Add("@Account_Name", SqlDbType.NVarChar, 255).Value = arAccountName;
                // The payment covers the net value plus tips. Example: Value_Net 36 with tips of 4
                // records 40.
                cmdPay.Parameters.Add("@Amount", SqlDbType.Decimal).Value = createResult.Value_Net + (orderTips > 0 ? orderTips : 0m);
                cmdPay.Parameters.Add("@Cashier_Name", SqlDbType.NVarChar, 255).Value = userName;
                // UPDLOCK holds the counter row only until its transaction ends, so the read, the
                // insert and the counter update share one; concurrent payments then get distinct IDs.
                using (var payTx = conn.BeginTransaction())
                {
                    cmdPay.Transaction = payTx;
                    await cmdPay.ExecuteNonQueryAsync();
                    await payTx.CommitAsync();
                }

                // Auto-close sits inside the isPaid branch, so it applies only to paid orders. The
                // master moves to BeforeClose and then to Closed in one transaction, so a failure
                // rolls both updates back and rethrows.
                if (settings.Auto_Close_Paid)
                {
                    using var closeTx = conn.BeginTransaction();
                    try
                    {
                        // BeforeClose carries the close time, cashier and account; the second
                        // update only sets the status to Closed. Once Closed, the master no longer
                        // counts as open in LoadTableOccupancyStateAsync.
                        using (var cmdBefore = new SqlCommand(
                            @"UPDATE dbo.OrdersMaster
                            SET Financial_Status = N'BeforeClose',
                                Close_DateTime = GETDATE(),
                                Cashier_Name = @Cashier_Name,
                                Account_ID = @Account_ID
                            WHERE Customer_ID = @Customer_ID
                              AND Restaurant_ID = @Restaurant_ID
                              AND Outlet_ID = @Outlet_ID
                              AND Master_ID = @Master_ID;", conn, closeTx))
                        {
                            cmdBefore.Parameters.Add("@Cashier_Name", SqlDbType.NVarChar, 255).Value = userName;
                            cmdBefore.Parameters.Add("@Account_ID", SqlDbType.BigInt).Value = arAccountId;
                            cmdBefore.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                            cmdBefore.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                            cmdBefore.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                            cmdBefore.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = createResult.Master_ID;
                            await cmdBefore.ExecuteNonQueryAsync();
                        }

                        using (var cmdClose = new SqlCommand(
                            @"UPDATE dbo.OrdersMaster
                            SET Financial_Status = N'Closed'
                            WHERE Customer_ID = @Customer_ID
                              AND Restaurant_ID = @Restaurant_ID
                              AND Outlet_ID = @Outlet_ID
                              AND Master_ID = @Master_ID;", conn, closeTx))
                        {
                            cmdClose.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                            cmdClose.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                            cmdClose.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                            cmdClose.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = createResult.Master_ID;
                            await cmdClose.ExecuteNonQueryAsync();
                        }

                        await closeTx.CommitAsync();
                    }
                    catch
                    {
                        await closeTx.RollbackAsync();
                        throw;
                    }
                }
            }
        }

        // The table is released only for a paid order closed automatically while
        // Release_Table_On_Auto_Close is on, which clears the occupied flag and the token. In
        // every other case the session token is written to the table, so later checks accept this
        // session's token and compare other sessions against it.
        if (isPaid && settings.Auto_Close_Paid && settings.Release_Table_On_Auto_Close)
        {
            await ReleaseTableSessionAsync(conn, customerId, restaurantId, outletId, dtId);
        }
        else
        {
            await UpdateTableSessionTokenAsync(conn, customerId, restaurantId, outletId, dtId, sessionToken);
        }

        const string updateSql = @"
                UPDATE dbo.JasmineMenu_ActiveOrders
                SET Status = N'Accepted',
                    Master_ID = @Master_ID,
                    Acknowledged_DateTime = GETDATE(),
                    Acknowledged_By = @User_Name
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Order_Guid = @Order_Guid;";

        // This update must run on claimConn inside claimTx: the row's update lock belongs to that
        // transaction, so an update from the caller's connection would wait on it.
        using (var cmdAccept = new SqlCommand(updateSql, claimConn, claimTx))
        {
            cmdAccept.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = createResult.Master_ID;
            cmdAccept.Parameters.Add("@User_Name", SqlDbType.NVarChar, 100).Value = userName;
            cmdAccept.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmdAccept.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmdAccept.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmdAccept.Parameters.Add("@Order_Guid", SqlDbType.UniqueIdentifier).Value = orderGuid;
            await cmdAccept.ExecuteNonQueryAsync();
        }
        // Committing releases the lock, and a concurrent promotion waiting on the claim then reads
        // Accepted and returns AlreadyAccepted.
        await claimTx.CommitAsync();

        // The notification only logs, and it runs after the commit.
        NotifyGuestAsync(customerEmail, orderNo, "Accepted", createResult.Master_ID, null);

        // AcceptedAndClosed matches the auto-close condition, a paid order with Auto_Close_Paid
        // on; every other case is Accepted.
        var resultAction = (isPaid && settings.Auto_Close_Paid) ? "AcceptedAndClosed" : "Accepted";
        return (resultAction, createResult.Master_ID, createResult.Order_Seq, createResult.Value_Net);
    }

    /// <summary>
    /// Frees the table for new sessions: with isOccupied 0 and no token, only an open master or a
    /// pending buffered order can still block it.
    /// </summary>
    private static async Task ReleaseTableSessionAsync(SqlConnection conn, long customerId, long restaurantId, long outletId, long dtId)
    {
        const string sql = @"
                UPDATE dbo.DinnerTables
                SET isOccupied = 0,
                    Table_Session_Token = NULL
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID;";

        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
        cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
        cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
        cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records which session owns the table without changing isOccupied;
    /// IsTableBlockedByAnotherSession compares incoming tokens against this value.
    /// </summary>
    private static async Task UpdateTableSessionTokenAsync(SqlConnection conn, long customerId, long restaurantId, long outletId, long dtId, string token)
    {
        const string sql = @"
                UPDATE dbo.DinnerTables
                SET Table_Session_Token = @Token
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID;";

        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.Add("@Token", SqlDbType.NVarChar, 100).Value = token;
        cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
        cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
        cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
        cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Logs the table-order status notification for the guest.
    /// </summary>
    private static Task NotifyGuestAsync(string? customerEmail, string orderNumber, string outcome, long masterId, string? rejectReason)
    {
        // Nothing is sent beyond the debug log. A missing reason prints as '-', and rejections
        // pass master ID 0.
        DebugHelper.Print($"JasmineMenu Guest Notification [{outcome}] Order={orderNumber}, Email={customerEmail}, MasterID={masterId}, Reason={rejectReason ?? "-"}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Read-side view of the JSON written by SubmitOrder. Its names must match that anonymous
    /// object's MasterRemarks, OrderTips and Items, and other fields in the JSON are ignored when
    /// it is read.
    /// </summary>
    private sealed class BufferedOrderPayload
    {
        public string? MasterRemarks { get; set; }
        /// <summary>
        /// 0 when the JSON has no OrderTips.
        /// </summary>
        public decimal OrderTips { get; set; }
        public List<OrderItemDto>? Items { get; set; }
    }
}
