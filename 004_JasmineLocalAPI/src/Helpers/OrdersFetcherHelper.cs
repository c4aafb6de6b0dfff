/*
 * Reads orders from SQL Server for lists, kitchen boards, receipts and the Deliverect order
 * history, and never writes. Each public method opens its own connection and binds the customer,
 * restaurant and outlet scope through AddScope; a null id falls back to AppConfig. It then grows a
 * StringBuilder of AND clauses, each with its own parameter, before setting CommandText once. The
 * master list, the board counts and the omni-channel list all share AppendMasterFilters, so the
 * same criteria select the same masters in each. Rows become DTOs through small by-name readers
 * that turn NULL into null, 0 or false.
 */
using System.Data;
using System.Text;
using JasmineLocalAPI.DTOs;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Read side of orders: masters (OrdersMasterView) and details (OrdersDetails) by filter
    /// criteria, the KDS counts, and the receipt lines. Scope ids left null take the outlet's own
    /// (AppConfig). A detail belongs to a station when its item is in MenusItemsInStations for
    /// that station; it waits on a board while it is sent, not served and not voided.
    /// </summary>
    public static class OrdersFetcherHelper
    {
        /// <summary>
        /// This fragment uses the alias d, so it fits only into SQL where the details table is
        /// aliased d. Both the station filter and the packaging filter build on it.
        /// </summary>
        private const string WaitingDetail = "d.isSent = 1 AND d.isServed = 0 AND d.isVoided = 0";

        private const string StationItem = @"d.Item_ID IN (
                SELECT s.Item_ID FROM MenusItemsInStations s
                WHERE s.Customer_ID = d.Customer_ID AND s.Restaurant_ID = d.Restaurant_ID AND s.Station_ID = @Station_ID)";

        /// <summary>
        /// The text starts with a line break so that "SELECT" + MasterColumns reads as valid SQL.
        /// ReadMaster reads each of these columns by name, so dropping one here makes GetOrdinal
        /// throw.
        /// </summary>
        private const string MasterColumns = @"
                om.Master_ID, om.Order_Seq, om.Open_DateTime, om.Close_DateTime, om.Order_Kind, om.Order_Kind_Desc,
                om.Cashier_Name, om.Order_Upper_Line, om.Order_Downer_Line, om.Master_Remarks,
                om.Order_ItemsQty, om.Value_Grand, om.Value_Net, om.Value_With_Tips,
                om.Payments_Count, om.Payments_Value, om.DT_ID, om.Order_Origin, om.Waiter_Name,
                om.Kitchen_Status, om.Working_Date, om.Financial_Status, om.Payments_Status,
                om.Order_PayOption, om.Discount, om.Discount_Remarks, om.Value_After_Discount,
                om.Value_With_Delivery_Charges, om.Delivery_Charges, om.Tax_VAT, om.Order_Selective_TAX,
                om.Order_Tips, om.Customer_Cash, om.Customer_Change, om.Tentative_Cost,
                om.Value_ExtraFees, om.Extra_Fees_Json, om.Driver_Name,
                om.DC_Customer_Name, om.DC_Customer_Mobile, om.DC_Customer_Email,
                om.Integrator_Name, om.Integrator_Order_ID, om.Platform_Channel_ID,
                om.Channel_Order_ID, om.Channel_Order_Display_ID";

        // ─── Masters ─────────────────────────────────────────────────────────

        /// <summary>
        /// Masters matching every criterion that is set, oldest first. Station_ID keeps masters with
        /// a detail waiting at that station; OnlyWithUnservedItems keeps masters with any waiting detail.
        /// </summary>
        public static async Task<List<OrderMasterDto>> FetchOrdersMastersAsync(OrderMasterFilterCriteria criteria)
        {
            var masters = new List<OrderMasterDto>();
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // CommandText is set only after every clause is appended, because each optional filter
            // adds its parameter to the command at the same time as its SQL.
            using var cmd = new SqlCommand { Connection = connection };
            var sql = new StringBuilder("SELECT" + MasterColumns + @"
                FROM OrdersMasterView om
                WHERE om.Customer_ID = @Customer_ID AND om.Restaurant_ID = @Restaurant_ID AND om.Outlet_ID = @Outlet_ID");
            // The scope parameters go first because the base WHERE already names @Customer_ID,
            // @Restaurant_ID and @Outlet_ID.
            AddScope(cmd, criteria.Customer_ID, criteria.Restaurant_ID, criteria.Outlet_ID);
            AppendMasterFilters(cmd, sql, criteria);
            // Master_ID breaks ties on Open_DateTime, so the same rows always come back in the
            // same order.
            sql.Append(" ORDER BY om.Open_DateTime ASC, om.Master_ID ASC;");
            cmd.CommandText = sql.ToString();

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var master = ReadMaster(reader);
                // Only this list fills Order_Kind_Desc_PL, copying the view's Order_Kind_Desc with
                // NULL turned into an empty string. The omni-channel reader leaves it at the DTO's
                // initial value.
                master.Order_Kind_Desc_PL = Str(reader, "Order_Kind_Desc") ?? string.Empty;
                masters.Add(master);
            }
            return masters;
        }

        /// <summary>
        /// Number of masters with a detail waiting at the station (what the station board lists).
        /// </summary>
        public static Task<int> GetOrdersCountForStationAsync(long stationId, long? customerId, long? restaurantId, long? outletId)
            => CountMastersAsync(new OrderMasterFilterCriteria
            {
                Customer_ID = customerId,
                Restaurant_ID = restaurantId,
                Outlet_ID = outletId,
                Station_ID = stationId
            });

        /// <summary>
        /// Number of masters with any detail waiting (what the packaging board lists).
        /// </summary>
        public static Task<int> GetOrdersCountForPackagingAsync(long? customerId, long? restaurantId, long? outletId)
            => CountMastersAsync(new OrderMasterFilterCriteria
            {
                Customer_ID = customerId,
                Restaurant_ID = restaurantId,
                Outlet_ID = outletId,
                OnlyWithUnservedItems = true
            });

        /// <summary>
        /// This builds the same WHERE as FetchOrdersMastersAsync through AppendMasterFilters, so a
        /// board's count equals the length of the list fetched with the same criteria.
        /// </summary>
        private static async Task<int> CountMastersAsync(OrderMasterFilterCriteria criteria)
        {
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand { Connection = connection };
            var sql = new StringBuilder(@"SELECT COUNT(1) FROM OrdersMasterView om
                WHERE om.Customer_ID = @Customer_ID AND om.Restaurant_ID = @Restaurant_ID AND om.Outlet_ID = @Outlet_ID");
            AddScope(cmd, criteria.Customer_ID, criteria.Restaurant_ID, criteria.Outlet_ID);
            AppendMasterFilters(cmd, sql, criteria);
            cmd.CommandText = sql.ToString();
            // COUNT(1) without GROUP BY always returns exactly one row, so the scalar here is
            // never null.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Each criterion that is set appends one AND clause and binds one parameter under its own
        /// name, so any combination can be used together. A blank string or a null value adds
        /// nothing.
        /// </summary>
        private static void AppendMasterFilters(SqlCommand cmd, StringBuilder sql, OrderMasterFilterCriteria c)
        {
            if (c.Master_ID.HasValue)
            {
                sql.Append(" AND om.Master_ID = @Master_ID");
                cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = c.Master_ID.Value;
            }
            if (!string.IsNullOrWhiteSpace(c.Waiter_Name))
            {
                sql.Append(" AND om.Waiter_Name = @Waiter_Name");
                cmd.Parameters.Add("@Waiter_Name", SqlDbType.NVarChar, 100).Value = c.Waiter_Name.Trim();
            }
            // DT_ID is compared as text: the column is cast to NVARCHAR(50), so a trimmed
            // criterion of "12" matches either a numeric 12 or the text '12'.
            if (!string.IsNullOrWhiteSpace(c.DT_ID))
            {
                sql.Append(" AND CAST(om.DT_ID AS NVARCHAR(50)) = @DT_ID");
                cmd.Parameters.Add("@DT_ID", SqlDbType.NVarChar, 50).Value = c.DT_ID.Trim();
            }
            if (c.Order_Kind.HasValue)
            {
                sql.Append(" AND om.Order_Kind = @Order_Kind");
                cmd.Parameters.Add("@Order_Kind", SqlDbType.BigInt).Value = c.Order_Kind.Value;
            }
            if (!string.IsNullOrWhiteSpace(c.Financial_Status))
            {
                sql.Append(" AND om.Financial_Status = @Financial_Status");
                cmd.Parameters.Add("@Financial_Status", SqlDbType.NVarChar, 50).Value = c.Financial_Status.Trim();
            }
            if (!string.IsNullOrWhiteSpace(c.Kitchen_Status))
            {
                sql.Append(" AND om.Kitchen_Status = @Kitchen_Status");
                cmd.Parameters.Add("@Kitchen_Status", SqlDbType.NVarChar, 50).Value = c.Kitchen_Status.Trim();
            }
            // A Working_Date that DateTime.TryParse cannot read under the current culture is
            // ignored, which leaves every working date in the result. Only the date part is
            // compared.
            if (!string.IsNullOrWhiteSpace(c.Working_Date) && DateTime.TryParse(c.Working_Date, out var workingDate))
            {
                sql.Append(" AND om.Working_Date = @Working_Date");
                cmd.Parameters.Add("@Working_Date", SqlDbType.Date).Value = workingDate.Date;
            }
            if (c.Order_Origin.HasValue)
            {
                sql.Append(" AND om.Order_Origin = @Order_Origin");
                cmd.Parameters.Add("@Order_Origin", SqlDbType.Int).Value = c.Order_Origin.Value;
            }
            // A master is kept only while at least one of its details is sent, unserved, unvoided
            // and an item of that station. Once all of its station items are served, the master
            // drops out.
            if (c.Station_ID.HasValue)
            {
                sql.Append(@" AND EXISTS (SELECT 1 FROM OrdersDetails d
                    WHERE d.Customer_ID = om.Customer_ID AND d.Restaurant_ID = om.Restaurant_ID
                      AND d.Outlet_ID = om.Outlet_ID AND d.Master_ID = om.Master_ID
                      AND " + WaitingDetail + " AND " + StationItem + ")");
                cmd.Parameters.Add("@Station_ID", SqlDbType.BigInt).Value = c.Station_ID.Value;
            }
            // This is the same EXISTS without the station test. When both flags are set, the
            // station clause is the narrower one, since any detail that passes it also passes this
            // one.
            if (c.OnlyWithUnservedItems)
            {
                sql.Append(@" AND EXISTS (SELECT 1 FROM OrdersDetails d
                    WHERE d.Customer_ID = om.Customer_ID AND d.Restaurant_ID = om.Restaurant_ID
                      AND d.Outlet_ID = om.Outlet_ID AND d.Master_ID = om.Master_ID
                      AND " + WaitingDetail + ")");
            }
        }

        /// <summary>
        /// Columns are read by name, so this works on any result set that contains them, including
        /// the om.* of the omni-channel query.
        /// </summary>
        private static OrderMasterDto ReadMaster(SqlDataReader r)
        {
            // Discount is read once and copied into both Discount and Discount_Amount.
            // ReadOmniMaster later overwrites Discount_Amount with the view's own column.
            var discount = Dec(r, "Discount");
            // Missing values follow the helper readers: an absent Open_DateTime becomes
            // DateTime.MinValue, required totals become 0 and optional ones stay null.
            // Platform_Channel_ID is tested for NULL first because Long alone would turn NULL into
            // 0.
            return new OrderMasterDto
            {
                Master_ID = Long(r, "Master_ID"),
                Order_Seq = Long(r, "Order_Seq"),
                Open_DateTime = Date(r, "Open_DateTime") ?? DateTime.MinValue,
                Close_DateTime = Date(r, "Close_DateTime"),
                Order_Kind = Long(r, "Order_Kind"),
                Cashier_Name = Str(r, "Cashier_Name"),
                Order_Upper_Line = Str(r, "Order_Upper_Line"),
                Order_Downer_Line = Str(r, "Order_Downer_Line"),
                Master_Remarks = Str(r, "Master_Remarks"),
                Order_ItemsQty = (int)Long(r, "Order_ItemsQty"),
                Value_Grand = Dec(r, "Value_Grand") ?? 0m,
                Value_Net = Dec(r, "Value_Net") ?? 0m,
                Value_With_Tips = Dec(r, "Value_With_Tips") ?? 0m,
                Payments_Count = (int)Long(r, "Payments_Count"),
                Payments_Value = Dec(r, "Payments_Value") ?? 0m,
                DT_ID = Str(r, "DT_ID"),
                Order_Origin = Str(r, "Order_Origin"),
                Waiter_Name = Str(r, "Waiter_Name"),
                Kitchen_Status = Str(r, "Kitchen_Status"),
                Working_Date = Date(r, "Working_Date")?.ToString("yyyy-MM-dd"),
                Financial_Status = Str(r, "Financial_Status") ?? string.Empty,
                Payments_Status = Str(r, "Payments_Status") ?? string.Empty,
                Order_PayOption = Str(r, "Order_PayOption"),
                Discount = discount,
                Discount_Amount = discount,
                Discount_Remarks = Str(r, "Discount_Remarks"),
                Value_After_Discount = Dec(r, "Value_After_Discount"),
                Value_With_Delivery_Charges = Dec(r, "Value_With_Delivery_Charges"),
                Delivery_Charges = Dec(r, "Delivery_Charges"),
                Tax_VAT = Dec(r, "Tax_VAT"),
                Order_Selective_TAX = Dec(r, "Order_Selective_TAX"),
                Order_Tips = Dec(r, "Order_Tips"),
                Customer_Cash = Dec(r, "Customer_Cash"),
                Customer_Change = Dec(r, "Customer_Change"),
                Tentative_Cost = Dec(r, "Tentative_Cost"),
                Value_ExtraFees = Dec(r, "Value_ExtraFees"),
                Extra_Fees_Json = Str(r, "Extra_Fees_Json"),
                Driver_Name = Str(r, "Driver_Name"),
                DC_Customer_Name = Str(r, "DC_Customer_Name"),
                DC_Customer_Mobile = Str(r, "DC_Customer_Mobile"),
                DC_Customer_Email = Str(r, "DC_Customer_Email"),
                Integrator_Name = Str(r, "Integrator_Name"),
                Integrator_Order_ID = Str(r, "Integrator_Order_ID"),
                Platform_Channel_ID = r.IsDBNull(r.GetOrdinal("Platform_Channel_ID")) ? null : (int)Long(r, "Platform_Channel_ID"),
                Channel_Order_ID = Str(r, "Channel_Order_ID"),
                Channel_Order_Display_ID = Str(r, "Channel_Order_Display_ID")
            };
        }

        // ─── Details ─────────────────────────────────────────────────────────

        /// <summary>
        /// Detail rows matching every criterion that is set, in Detail_ID order. OnlyActive (the
        /// default) leaves voided rows out; Station_ID keeps the station's items; OnlySent and
        /// OnlyUnserved narrow by the sent and served flags; OnlyMastersWithUnservedItems keeps the
        /// rows of masters that still have a waiting detail.
        /// </summary>
        public static async Task<List<OrderDetailDto>> FetchOrdersDetailsAsync(OrderDetailFilterCriteria criteria)
        {
            var details = new List<OrderDetailDto>();
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand { Connection = connection };
            var sql = new StringBuilder(@"
                SELECT d.Added_By, d.Master_ID, d.Detail_ID, d.Item_ID, d.Item_Qty, d.Item_Price, d.Item_TaxedPrice,
                       d.isServed, d.isSent, d.isVoided, d.Added_DateTime, d.Sent_By, d.Sent_DateTime,
                       d.AddOns_Names_PL, d.AddOns_Names_SL, d.Remarks, d.Seat_No, d.Integrator_Line_ID, d.Item_PLU,
                       d.Item_Name_PL, d.Item_Name_SL
                FROM OrdersDetails d
                WHERE d.Customer_ID = @Customer_ID AND d.Restaurant_ID = @Restaurant_ID AND d.Outlet_ID = @Outlet_ID");
            AddScope(cmd, criteria.Customer_ID, criteria.Restaurant_ID, criteria.Outlet_ID);

            // Master_ID and Master_IDs may both be set. Their clauses are joined with AND, so a
            // detail must satisfy both.
            if (criteria.Master_ID.HasValue)
            {
                sql.Append(" AND d.Master_ID = @Master_ID");
                cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = criteria.Master_ID.Value;
            }
            // Each id gets its own numbered parameter, so ids [7, 9] produce "IN (@Master_ID_0,
            // @Master_ID_1)". An empty list adds no clause, which returns details of every master
            // in scope.
            if (criteria.Master_IDs != null && criteria.Master_IDs.Count > 0)
            {
                var names = new List<string>();
                for (int i = 0; i < criteria.Master_IDs.Count; i++)
                {
                    names.Add("@Master_ID_" + i);
                    cmd.Parameters.Add("@Master_ID_" + i, SqlDbType.BigInt).Value = criteria.Master_IDs[i];
                }
                sql.Append(" AND d.Master_ID IN (" + string.Join(", ", names) + ")");
            }
            if (criteria.Detail_ID.HasValue)
            {
                sql.Append(" AND d.Detail_ID = @Detail_ID");
                cmd.Parameters.Add("@Detail_ID", SqlDbType.BigInt).Value = criteria.Detail_ID.Value;
            }
            // Only true applies this filter; null and false both leave voided rows in.
            if (criteria.OnlyActive == true)
            {
                sql.Append(" AND d.isVoided = 0");
            }
            // This uses the shared StationItem fragment without the sent and served tests. A
            // station's served and unsent rows are returned unless the flags below narrow them.
            if (criteria.Station_ID.HasValue)
            {
                sql.Append(" AND " + StationItem);
                cmd.Parameters.Add("@Station_ID", SqlDbType.BigInt).Value = criteria.Station_ID.Value;
            }
            if (criteria.OnlySent == true)
            {
                sql.Append(" AND d.isSent = 1");
            }
            if (criteria.OnlyUnserved == true)
            {
                sql.Append(" AND d.isServed = 0");
            }
            // The inner query uses the alias w because d is already the outer row, and it applies
            // WaitingDetail's test to w. All rows of a matching master come back, served ones
            // included.
            if (criteria.OnlyMastersWithUnservedItems)
            {
                sql.Append(@" AND EXISTS (SELECT 1 FROM OrdersDetails w
                    WHERE w.Customer_ID = d.Customer_ID AND w.Restaurant_ID = d.Restaurant_ID
                      AND w.Outlet_ID = d.Outlet_ID AND w.Master_ID = d.Master_ID
                      AND w.isSent = 1 AND w.isServed = 0 AND w.isVoided = 0)");
            }
            // Rows are sorted by master and then detail, so each master's rows come back together
            // in Detail_ID order.
            sql.Append(" ORDER BY d.Master_ID ASC, d.Detail_ID ASC;");
            cmd.CommandText = sql.ToString();

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each name is read once and used for both the stored name and the displayed name,
                // which start out equal.
                string namePl = Str(reader, "Item_Name_PL") ?? string.Empty;
                string nameSl = Str(reader, "Item_Name_SL") ?? string.Empty;
                details.Add(new OrderDetailDto
                {
                    Added_By = Str(reader, "Added_By") ?? string.Empty,
                    Master_ID = Long(reader, "Master_ID"),
                    Detail_ID = Long(reader, "Detail_ID"),
                    Item_ID = Long(reader, "Item_ID"),
                    Item_Qty = Dec(reader, "Item_Qty") ?? 0m,
                    Item_Price = Dec(reader, "Item_Price") ?? 0m,
                    Item_TaxedPrice = Dec(reader, "Item_TaxedPrice") ?? 0m,
                    isServed = Bool(reader, "isServed"),
                    isSent = Bool(reader, "isSent"),
                    isVoided = Bool(reader, "isVoided"),
                    Added_DateTime = Date(reader, "Added_DateTime") ?? DateTime.MinValue,
                    Sent_By = Str(reader, "Sent_By"),
                    Sent_DateTime = Date(reader, "Sent_DateTime"),
                    AddOns_Names_PL = Str(reader, "AddOns_Names_PL"),
                    AddOns_Names_SL = Str(reader, "AddOns_Names_SL"),
                    Remarks = Str(reader, "Remarks"),
                    Seat_No = Str(reader, "Seat_No"),
                    Integrator_Line_ID = Str(reader, "Integrator_Line_ID"),
                    Item_PLU = Str(reader, "Item_PLU"),
                    Item_Name_PL = namePl,
                    Item_Name_SL = nameSl,
                    Displayed_Name_PL = namePl,
                    Displayed_Name_SL = nameSl
                });
            }
            return details;
        }

        // ─── Receipt lines ───────────────────────────────────────────────────

        /// <summary>
        /// The order's live lines for a receipt: equal units (same item, add-ons and taxed price)
        /// are one line with their count and summed amount, in the order first added. Add-on
        /// names follow the item name on lines of their own.
        /// </summary>
        public static async Task<List<ReceiptLineDto>> FetchReceiptLinesAsync(long masterId, CancellationToken cancellationToken = default)
        {
            // This is the working list of merged lines. ItemId and Price are kept only to match
            // later rows and are dropped from the result.
            var lines = new List<(long ItemId, string NamePl, string NameSl, decimal Price, int Qty, decimal Amount)>();
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync(cancellationToken);

            using var cmd = new SqlCommand(@"
                SELECT d.Item_ID, d.Item_Name_PL, d.Item_Name_SL, d.AddOns_Names_PL, d.AddOns_Names_SL, d.Item_TaxedPrice, d.Item_Qty
                FROM OrdersDetails d
                WHERE d.Customer_ID = @Customer_ID AND d.Restaurant_ID = @Restaurant_ID AND d.Outlet_ID = @Outlet_ID
                  AND d.Master_ID = @Master_ID AND d.isVoided = 0
                ORDER BY d.Detail_ID ASC;", connection);
            // Receipts always use the outlet's own scope from AppConfig; only the master id comes
            // from the caller.
            AddScope(cmd, null, null, null);
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                long itemId = Long(reader, "Item_ID");
                // Add-ons are folded into the names before matching, so units with different
                // add-ons never merge.
                string namePl = WithAddOns(Str(reader, "Item_Name_PL"), Str(reader, "AddOns_Names_PL"));
                string nameSl = WithAddOns(Str(reader, "Item_Name_SL"), Str(reader, "AddOns_Names_SL"));
                decimal price = Dec(reader, "Item_TaxedPrice") ?? 0m;
                // The quantity is cut to a whole number of at least 1: NULL gives 1, 2.7 gives 2
                // and 0.5 gives 1. The line amount uses this whole count, not the stored quantity.
                int qty = Math.Max(1, (int)(Dec(reader, "Item_Qty") ?? 1m));

                // Merging scans the lines built so far for the same item, both names and the same
                // taxed price. For example, two rows of item 5 at 12.50 with quantities 1 and 2
                // become one line of 3 units and 37.50, kept where the first row was.
                int at = lines.FindIndex(l => l.ItemId == itemId && l.NamePl == namePl && l.NameSl == nameSl && l.Price == price);
                if (at < 0)
                    lines.Add((itemId, namePl, nameSl, price, qty, price * qty));
                else
                    lines[at] = (itemId, namePl, nameSl, price, lines[at].Qty + qty, lines[at].Amount + price * qty);
            }

            // The list is empty when the master has no unvoided details or does not exist.
            return lines.Select(l => new ReceiptLineDto(l.NamePl, l.NameSl, l.Qty, l.Amount)).ToList();
        }

        private static string WithAddOns(string? name, string? addOns)
        {
            // Add-ons are stored as one text split by '#'; entries are trimmed and empty ones
            // dropped. "Burger" with " Cheese#Bacon#" gives "Burger", "+ Cheese" and "+ Bacon" on
            // three lines separated by CRLF. With no add-ons the name alone is returned, and a
            // null name counts as empty.
            var parts = (addOns ?? string.Empty).Split('#', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length == 0 ? name ?? string.Empty : (name ?? string.Empty) + "\r\n" + string.Join("\r\n", parts.Select(a => "+ " + a));
        }

        // ─── Omni-channel (Deliverect) masters ───────────────────────────────

        /// <summary>
        /// Masters as vw_OmniChannelOrdersOperational shows them (header plus the intake's
        /// operational fields), by the same criteria as FetchOrdersMastersAsync, oldest first.
        /// </summary>
        public static async Task<List<OrderMasterDto>> FetchOmniChannelOrdersMastersAsync(OrderMasterFilterCriteria criteria)
        {
            var masters = new List<OrderMasterDto>();
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand { Connection = connection };
            // OmniSelect already ends in the scoped WHERE, so the shared filters append to it
            // exactly as they do for OrdersMasterView.
            var sql = new StringBuilder(OmniSelect);
            AddScope(cmd, criteria.Customer_ID, criteria.Restaurant_ID, criteria.Outlet_ID);
            AppendMasterFilters(cmd, sql, criteria);
            sql.Append(" ORDER BY om.Open_DateTime ASC, om.Master_ID ASC;");
            cmd.CommandText = sql.ToString();

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Every column that ReadMaster and ReadOmniMaster name must exist in
                // vw_OmniChannelOrdersOperational; a missing one makes GetOrdinal throw
                // IndexOutOfRangeException.
                masters.Add(ReadOmniMaster(reader));
            }
            return masters;
        }

        /// <summary>
        /// One omni-channel master, or null; orderOrigin, when given, must match too.
        /// </summary>
        public static async Task<OrderMasterDto?> FetchSingleOmniChannelOrderMasterAsync(
            long masterId, long customerId, long restaurantId, long outletId, int? orderOrigin)
        {
            // Scope is passed explicitly here instead of falling back to AppConfig. A null
            // orderOrigin adds no origin filter.
            var found = await FetchOmniChannelOrdersMastersAsync(new OrderMasterFilterCriteria
            {
                Customer_ID = customerId,
                Restaurant_ID = restaurantId,
                Outlet_ID = outletId,
                Master_ID = masterId,
                Order_Origin = orderOrigin
            });
            // FirstOrDefault takes the first matching row, or gives null when none match.
            return found.FirstOrDefault();
        }

        /// <summary>
        /// Whether the channel said the order was already paid, read from the intake payload kept
        /// in the tracker (the operational row is gone once an order is closed); null when unknown.
        /// </summary>
        public static async Task<bool?> FetchHistoryIntakePaidFlagAsync(long masterId, CancellationToken cancellationToken = default)
        {
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync(cancellationToken);
            // This reads the earliest tracker row, by Tracker_ID, of this master with New_Status
            // 10. Only payloads that ISJSON accepts are considered.
            using var cmd = new SqlCommand(@"
                SELECT TOP (1) JSON_VALUE(t.Raw_Payload, '$.orderIsAlreadyPaid')
                FROM DeliverectOrdersTracker t
                WHERE t.Customer_ID = @Customer_ID AND t.Restaurant_ID = @Restaurant_ID AND t.Outlet_ID = @Outlet_ID
                  AND t.Master_ID = @Master_ID AND t.New_Status = 10 AND ISJSON(t.Raw_Payload) = 1
                ORDER BY t.Tracker_ID ASC;", connection);
            AddScope(cmd, null, null, null);
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            // JSON_VALUE returns the scalar as text, so a payload value of true arrives as "true".
            // No row, a missing property or a non-scalar value gives NULL, which the as-cast turns
            // into null.
            var value = await cmd.ExecuteScalarAsync(cancellationToken) as string;
            // bool.TryParse accepts "true" and "false" in any letter case; any other text, or
            // null, gives null.
            return bool.TryParse(value, out var paid) ? paid : null;
        }

        /// <summary>
        /// Channel_Update_Pending is 1 while any tracker row of the master still has
        /// Notify_After_Utc set. DeliverectNotificationWorker clears that mark once Deliverect
        /// confirms, so an unconfirmed update keeps the flag at 1.
        /// </summary>
        private const string OmniSelect = @"
                SELECT om.*,
                       CAST(CASE WHEN EXISTS (SELECT 1 FROM DeliverectOrdersTracker t
                            WHERE t.Customer_ID = om.Customer_ID AND t.Restaurant_ID = om.Restaurant_ID
                              AND t.Outlet_ID = om.Outlet_ID AND t.Master_ID = om.Master_ID
                              AND t.Notify_After_Utc IS NOT NULL) THEN 1 ELSE 0 END AS BIT) AS Channel_Update_Pending
                FROM vw_OmniChannelOrdersOperational om
                WHERE om.Customer_ID = @Customer_ID AND om.Restaurant_ID = @Restaurant_ID AND om.Outlet_ID = @Outlet_ID";

        private static OrderMasterDto ReadOmniMaster(SqlDataReader r)
        {
            // ReadMaster supplies the shared header fields first, and the lines below add or
            // override the intake fields.
            var m = ReadMaster(r);
            m.Discount_Amount = Dec(r, "Discount_Amount");
            m.Pickup_Time = Str(r, "Pickup_Time");
            m.Delivery_Time = Str(r, "Delivery_Time");
            // Delivery_Is_Asap and Order_Is_Already_Paid are checked for NULL first so they can
            // stay null, since Bool alone would give false.
            m.Delivery_Is_Asap = r.IsDBNull(r.GetOrdinal("Delivery_Is_Asap")) ? null : Bool(r, "Delivery_Is_Asap");
            m.Courier_Delivery_By = Str(r, "Courier_Delivery_By");
            m.Courier_Name = Str(r, "Courier_Name");
            m.Courier_Phone = Str(r, "Courier_Phone");
            m.Customer_Access_Code = Str(r, "Customer_Access_Code");
            m.Address_Street = Str(r, "Address_Street");
            m.Address_Area = Str(r, "Address_Area");
            m.Address_City = Str(r, "Address_City");
            m.Address_Notes = Str(r, "Address_Notes");
            m.Bag_Fee = Dec(r, "Bag_Fee");
            m.Service_Charge = Dec(r, "Service_Charge");
            m.Small_Order_Fee = Dec(r, "Small_Order_Fee");
            m.Delivery_Cost = Dec(r, "Delivery_Cost");
            m.Customer_Tip = Dec(r, "Customer_Tip");
            m.Driver_Tip = Dec(r, "Driver_Tip");
            m.Order_Notes = Str(r, "Order_Notes");
            m.Order_Is_Already_Paid = r.IsDBNull(r.GetOrdinal("Order_Is_Already_Paid")) ? null : Bool(r, "Order_Is_Already_Paid");
            m.Payment_Amount = Dec(r, "Payment_Amount");
            m.Payment_Due = Dec(r, "Payment_Due");
            // A NULL Payment_Type reads as 0 through Long. A NULL Restaurant_Must_Collect or
            // Channel_Update_Pending reads as false, and a NULL Collect_Amount as 0.
            m.Payment_Type = (int)Long(r, "Payment_Type");
            m.Payment_Rebate = Dec(r, "Payment_Rebate");
            m.Restaurant_Must_Collect = Bool(r, "Restaurant_Must_Collect");
            m.Collect_Amount = Dec(r, "Collect_Amount") ?? 0m;
            m.Channel_Update_Pending = Bool(r, "Channel_Update_Pending");
            return m;
        }

        // ─── Order history (Deliverect orders) ───────────────────────────────

        private const int HistoryPageSize = 50;

        /// <summary>
        /// One page (50, newest first) of this outlet's Deliverect orders (Order_Origin 4). Dates:
        /// "current" is the working date of POSGeneralSettings (today without one), "previous" the day
        /// before, "custom" the orders opened on From..To; a Reference finds its order on any date
        /// (local: Order_Seq, sequence: Master_ID, platform: the channel's order id or display id).
        /// Outcomes: completed = closed and not forced; closed = financially closed; forced = forced closed;
        /// cancelled = forced closed by the channel's cancellation; rejected = forced closed here;
        /// awaiting = a cancellation after close waiting for financial review. Settlement: platform =
        /// closed to a delivery company, cashier = closed without one.
        /// </summary>
        public static async Task<OrderHistoryResult> FetchOrderHistoryAsync(OrderHistoryQuery filter, CancellationToken cancellationToken = default)
        {
            using var connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync(cancellationToken);

            using var cmd = new SqlCommand { Connection = connection };
            // History always uses the outlet's own scope from AppConfig, whatever the query holds.
            AddScope(cmd, null, null, null);

            // These values are returned as they end up. A reference search leaves all three null,
            // and custom mode leaves workingDate null.
            DateTime? workingDate = null, from = null, to = null;
            var where = new StringBuilder();
            // A reference search skips every date filter, so it finds the order on any working
            // date. The outcome, settlement, fulfilment and platform filters below still apply.
            if (!string.IsNullOrWhiteSpace(filter.Reference))
            {
                string reference = filter.Reference.Trim();
                if (filter.ReferenceType == "platform")
                {
                    where.Append(" AND (om.Channel_Order_Display_ID = @Reference OR om.Channel_Order_ID = @Reference OR om.Integrator_Order_ID = @Reference)");
                    cmd.Parameters.Add("@Reference", SqlDbType.NVarChar, 100).Value = reference;
                }
                else
                {
                    where.Append(filter.ReferenceType == "sequence" ? " AND om.Master_ID = @Reference" : " AND om.Order_Seq = @Reference");
                    // Any ReferenceType other than platform or sequence compares Order_Seq. A
                    // reference that is not a whole number makes long.Parse throw, and the
                    // exception leaves the method.
                    cmd.Parameters.Add("@Reference", SqlDbType.BigInt).Value = long.Parse(reference);
                }
            }
            else if (filter.DateMode == "custom")
            {
                // Custom mode needs both From and To; a missing one makes .Value throw
                // InvalidOperationException.
                from = filter.From!.Value.ToDateTime(TimeOnly.MinValue);
                to = filter.To!.Value.ToDateTime(TimeOnly.MinValue);
                where.Append(" AND om.Open_DateTime >= @From AND om.Open_DateTime < @ToNext");
                cmd.Parameters.Add("@From", SqlDbType.DateTime).Value = from.Value;
                // The upper bound is the start of the day after To and is exclusive, so orders
                // opened at any time on To are included. From and To on the same day give one full
                // day, and To before From gives no rows.
                cmd.Parameters.Add("@ToNext", SqlDbType.DateTime).Value = to.Value.AddDays(1);
            }
            else
            {
                // The working date is read with its own command and finished before the main
                // reader opens, so the connection never has two readers open at once.
                using (var dateCmd = new SqlCommand(@"
                    SELECT TOP (1) Working_Date FROM POSGeneralSettings
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID;", connection))
                {
                    AddScope(dateCmd, null, null, null);
                    var o = await dateCmd.ExecuteScalarAsync(cancellationToken);
                    // With no settings row or a NULL Working_Date, today's date on the machine
                    // running this code is used.
                    workingDate = o != null && o != DBNull.Value ? Convert.ToDateTime(o).Date : DateTime.Today;
                }
                // Any DateMode other than custom and previous, null included, counts as current.
                if (filter.DateMode == "previous") workingDate = workingDate.Value.AddDays(-1);
                where.Append(" AND om.Working_Date = @Working_Date");
                cmd.Parameters.Add("@Working_Date", SqlDbType.Date).Value = workingDate.Value;
            }

            where.Append(filter.Outcome switch
            {
                "closed" => " AND om.Financial_Status = 'Closed'",
                "forced" => " AND om.Kitchen_Status = 'Forced Closed'",
                "cancelled" => " AND om.Kitchen_Status = 'Forced Closed' AND " + Cancelled,
                "rejected" => " AND om.Kitchen_Status = 'Forced Closed' AND NOT " + Cancelled,
                "awaiting" => " AND " + AwaitingReview,
                _ => " AND om.Financial_Status = 'Closed' AND om.Kitchen_Status <> 'Forced Closed'"
            });
            // A null or unknown Outcome falls to the completed filter in the switch above.
            // Settlement values other than platform and cashier add no filter, and a NULL
            // Company_ID counts as 0, which is cashier.
            if (filter.Settlement == "platform") where.Append(" AND ISNULL(om.Company_ID, 0) > 0");
            if (filter.Settlement == "cashier") where.Append(" AND ISNULL(om.Company_ID, 0) = 0");
            if (filter.Fulfillment.HasValue)
            {
                where.Append(" AND om.Order_Kind = @Order_Kind");
                cmd.Parameters.Add("@Order_Kind", SqlDbType.BigInt).Value = filter.Fulfillment.Value;
            }
            if (filter.Platform.HasValue)
            {
                where.Append(" AND om.Platform_Channel_ID = @Platform");
                cmd.Parameters.Add("@Platform", SqlDbType.Int).Value = filter.Platform.Value;
            }

            // The built WHERE text is appended after the fixed Order_Origin = 4 test, so every
            // fragment starts with AND. Channel_Name comes from the first tracker row that has
            // one. The Outcome CASE is tested top-down, so an order awaiting review is labelled
            // awaiting even when it is also forced closed. For example, a forced-closed order with
            // a webhook cancellation row and no review row is labelled cancelled.
            cmd.CommandText = @"
                SELECT om.Master_ID, om.Order_Seq, om.Order_Kind, om.Order_Upper_Line, om.Order_Downer_Line,
                       om.Working_Date, om.Close_DateTime, om.Value_Net, om.Order_Tips, om.Value_With_Tips,
                       om.Platform_Channel_ID,
                       (SELECT TOP (1) t.Channel_Name FROM DeliverectOrdersTracker t
                        WHERE t.Customer_ID = om.Customer_ID AND t.Restaurant_ID = om.Restaurant_ID AND t.Outlet_ID = om.Outlet_ID
                          AND t.Master_ID = om.Master_ID AND t.Channel_Name IS NOT NULL ORDER BY t.Tracker_ID) AS Channel_Name,
                       CASE WHEN " + AwaitingReview + @" THEN 'awaiting'
                            WHEN om.Kitchen_Status = 'Forced Closed' AND " + Cancelled + @" THEN 'cancelled'
                            WHEN om.Kitchen_Status = 'Forced Closed' THEN 'rejected'
                            WHEN om.Financial_Status = 'Closed' THEN 'completed'
                            ELSE 'open' END AS Outcome
                FROM OrdersMasterView om
                WHERE om.Customer_ID = @Customer_ID AND om.Restaurant_ID = @Restaurant_ID AND om.Outlet_ID = @Outlet_ID
                  AND om.Order_Origin = 4" + where + @"
                ORDER BY om.Master_ID DESC
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;";
            // Pages count from 1: page 1 skips 0 rows and page 3 skips 100. Page 0 or less gives a
            // negative offset, which SQL Server rejects.
            cmd.Parameters.Add("@Skip", SqlDbType.Int).Value = (filter.Page - 1) * HistoryPageSize;
            // One row more than a page is fetched only to learn whether another page exists.
            cmd.Parameters.Add("@Take", SqlDbType.Int).Value = HistoryPageSize + 1;

            var rows = new List<OrderHistoryRow>();
            var channels = new List<OrderHistoryChannel>();
            using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    rows.Add(new OrderHistoryRow(
                        Long(reader, "Master_ID"), (int)Long(reader, "Order_Seq"), (int)Long(reader, "Order_Kind"),
                        Str(reader, "Order_Upper_Line") ?? string.Empty, Str(reader, "Order_Downer_Line") ?? string.Empty,
                        Date(reader, "Working_Date") ?? DateTime.MinValue, Date(reader, "Close_DateTime"),
                        Dec(reader, "Value_Net") ?? 0m, Str(reader, "Outcome") ?? string.Empty)
                    {
                        Order_Tips = Dec(reader, "Order_Tips") ?? 0m,
                        Value_With_Tips = Dec(reader, "Value_With_Tips") ?? 0m
                    });
                    // A NULL Platform_Channel_ID reads as 0 and, like any id of 0 or less, adds no
                    // channel.
                    int channelId = (int)Long(reader, "Platform_Channel_ID");
                    // Channels are gathered from this page only, one per id, keeping the first
                    // name seen. rows.Count already includes the row just added, so the 51st row,
                    // fetched only as a probe, adds no channel.
                    if (channelId > 0 && rows.Count <= HistoryPageSize && !channels.Any(c => c.Id == channelId))
                        channels.Add(new OrderHistoryChannel(channelId, Str(reader, "Channel_Name") ?? string.Empty));
                }
            }

            // With 51 rows read, hasMore is true and the probe row at index 50 is removed, leaving
            // 50 rows on the page.
            bool hasMore = rows.Count > HistoryPageSize;
            if (hasMore) rows.RemoveAt(HistoryPageSize);
            return new OrderHistoryResult(workingDate, from, to, rows, channels, hasMore);
        }

        /// <summary>
        /// Both fragments correlate on the alias om and serve the outcome filter as well as the
        /// Outcome label in the SELECT, so the two always agree.
        /// </summary>
        private const string Cancelled = @"EXISTS (SELECT 1 FROM DeliverectOrdersTracker c
                    WHERE c.Customer_ID = om.Customer_ID AND c.Restaurant_ID = om.Restaurant_ID AND c.Outlet_ID = om.Outlet_ID
                      AND c.Master_ID = om.Master_ID AND c.New_Status = 110 AND c.Action_Source = 'Webhook Cancellation')";

        private const string AwaitingReview = @"EXISTS (SELECT 1 FROM DeliverectOrdersTracker a
                    WHERE a.Customer_ID = om.Customer_ID AND a.Restaurant_ID = om.Restaurant_ID AND a.Outlet_ID = om.Outlet_ID
                      AND a.Master_ID = om.Master_ID AND a.New_Status = 100 AND a.Action_Source = 'Financial Review')";

        // ─── Shared ──────────────────────────────────────────────────────────

        private static void AddScope(SqlCommand cmd, long? customerId, long? restaurantId, long? outletId)
        {
            // Each null id is replaced on its own, so a caller can override the outlet alone and
            // keep the configured customer and restaurant.
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId ?? AppConfig.Customer_ID;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId ?? AppConfig.Restaurant_ID;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId ?? AppConfig.Outlet_ID;
        }

        // Column readers by name that accept whichever numeric or text type the column has.
        private static string? Str(SqlDataReader r, string name)
        {
            int i = r.GetOrdinal(name);
            // Converting with InvariantCulture gives the same text on any machine, so a decimal
            // 12.5 becomes "12.5", never "12,5". This is how numeric columns such as DT_ID or
            // Order_Origin end up as strings.
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static long Long(SqlDataReader r, string name)
        {
            int i = r.GetOrdinal(name);
            // NULL gives 0, so a caller cannot tell NULL from a stored 0. Convert.ToInt64 rounds a
            // decimal to the nearest whole number, with an exact half going to the even one.
            return r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i));
        }

        private static decimal? Dec(SqlDataReader r, string name)
        {
            int i = r.GetOrdinal(name);
            // NULL gives null, and integer and floating-point columns are widened to decimal.
            return r.IsDBNull(i) ? null : Convert.ToDecimal(r.GetValue(i));
        }

        private static bool Bool(SqlDataReader r, string name)
        {
            int i = r.GetOrdinal(name);
            // NULL gives false. A bit column converts directly, and a number gives true when it is
            // not 0.
            return !r.IsDBNull(i) && Convert.ToBoolean(r.GetValue(i));
        }

        private static DateTime? Date(SqlDataReader r, string name)
        {
            int i = r.GetOrdinal(name);
            // NULL gives null. A date column converts directly, and a text column is parsed under
            // the current culture.
            return r.IsDBNull(i) ? null : Convert.ToDateTime(r.GetValue(i));
        }
    }
}
