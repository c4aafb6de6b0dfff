/*
 * Builds dine-in bill snapshots from the POS SQL Server database and turns them into Deliverect
 * bill DTOs whose money amounts are integers in minor units. GetBillsForDeliverectAsync picks one
 * of three paths: a composite bill id, a table code, or a scan of every active table order for the
 * outlet. Each path that finds an order loads it through GetBillByMasterIdAsync. That method joins
 * the order master and details from OrdersFetcherHelper with payment rows and the table name read
 * here by SQL. Customer and restaurant scope always come from AppConfig, and each SQL helper opens
 * its own connection per call.
 */
using JasmineLocalAPI.DTOs;
using Microsoft.Data.SqlClient;
using System.Data;

namespace JasmineLocalAPI.Helpers
{
    public static class TableBillsHelper
    {
        private static readonly string[] ActiveFinancialStatuses =
        {
            "Open",
            "Check",
            "BeforeClose"
        };

        /// <summary>
        /// Precedence is billId, then tableId, then the full scan: a non-blank billId makes the
        /// method ignore tableId and outletIdOverride entirely.
        /// </summary>
        public static async Task<List<DeliverectBillDto>> GetBillsForDeliverectAsync(
            long? outletIdOverride = null,
            string? tableId = null,
            string? billId = null)
        {
            // Only a positive override is honoured; null, 0 or a negative value falls back to
            // AppConfig.Outlet_ID.
            long outletId = outletIdOverride.HasValue && outletIdOverride.Value > 0
                ? outletIdOverride.Value
                : AppConfig.Outlet_ID;

            if (!string.IsNullOrWhiteSpace(billId))
            {
                // The outlet used here comes from the id itself, not from outletId, so "12-345"
                // loads master 345 of outlet 12 whatever the caller's outlet is.
                if (TryParseBillId(billId, out var parsedOutletId, out var parsedMasterId))
                {
                    var parsedBill = await GetBillByMasterIdAsync(parsedOutletId, parsedMasterId);
                    return parsedBill == null ? new List<DeliverectBillDto>() : new List<DeliverectBillDto> { MapToDeliverectBill(parsedBill) };
                }

                // A malformed id yields an empty list rather than an error, the same result as an
                // id whose order does not exist.
                return new List<DeliverectBillDto>();
            }

            if (!string.IsNullOrWhiteSpace(tableId))
            {
                // At most one bill comes back on this path: the newest active order on that table.
                var tableOrder = await GetLatestActiveBillByTableAsync(outletId, tableId);
                return tableOrder.HasActiveOrder && tableOrder.Bill != null
                    ? new List<DeliverectBillDto> { MapToDeliverectBill(tableOrder.Bill) }
                    : new List<DeliverectBillDto>();
            }

            // Ids arrive newest first and the list keeps that order. A master that
            // GetBillByMasterIdAsync cannot load is skipped rather than failing the whole list.
            var masterIds = await FindAllActiveDineInMasterIdsAsync(outletId);
            var bills = new List<DeliverectBillDto>(masterIds.Count);

            foreach (var masterId in masterIds)
            {
                var bill = await GetBillByMasterIdAsync(outletId, masterId);
                if (bill != null)
                {
                    bills.Add(MapToDeliverectBill(bill));
                }
            }

            return bills;
        }

        /// <summary>
        /// Converts decimal amounts to integers using the bill's minor unit. With
        /// Currency_Minor_Unit 2 the scale is 100, so 12.345 becomes 1234.5 and rounds away from
        /// zero to 1235. With 3 the scale is 1000.
        /// </summary>
        public static DeliverectBillDto MapToDeliverectBill(TableBillDto bill)
        {
            var scale = (int)Math.Pow(10, bill.Currency_Minor_Unit);

            int Scale(decimal amount) =>
                (int)Math.Round(amount * scale, MidpointRounding.AwayFromZero);

            var deliverectBill = new DeliverectBillDto
            {
                Id = bill.Bill_ID,
                Status = string.Equals(bill.Financial_Status, "Closed", StringComparison.OrdinalIgnoreCase)
                    ? 90
                    : 20,
                TableId = bill.DT_ID?.ToString(),
                CreatedAt = bill.Open_DateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"),
                LastUpdated = (bill.Close_DateTime ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"),
                ClosedAt = bill.Close_DateTime?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"),
                DecimalDigits = bill.Currency_Minor_Unit,
                DiscountTotal = Scale(bill.Discount_Amount),
                SurchargesTotal = Scale(bill.Service_Charge),
                TaxTotal = Scale(bill.Tax_VAT),
                Total = Scale(bill.Value_Net),
                TotalDue = Scale(bill.Total_Due),
                Items = bill.Items.Select(i => new DeliverectBillItemDto
                {
                    Plu = i.Item_ID.ToString(),
                    Name = !string.IsNullOrWhiteSpace(i.Item_Name_PL) ? i.Item_Name_PL : i.Item_Name_SL,
                    Quantity = i.Quantity,
                    Price = Scale(i.Unit_Price)
                }).ToList(),
                Payments = bill.Payments.Select(p => new DeliverectBillNamedAmountDto
                {
                    Name = !string.IsNullOrWhiteSpace(p.Pay_Option) ? p.Pay_Option : p.Account_Name,
                    Total = Scale(p.Amount)
                }).ToList()
            };

            // The named breakdown lists get an entry only for a positive amount, while the
            // matching totals above are always set, even to zero.
            if (bill.Discount_Amount > 0)
            {
                deliverectBill.Discounts.Add(new DeliverectBillNamedAmountDto
                {
                    Name = string.IsNullOrWhiteSpace(bill.Discount_Remarks) ? "Discount" : bill.Discount_Remarks,
                    Total = Scale(bill.Discount_Amount)
                });
            }

            if (bill.Service_Charge > 0)
            {
                deliverectBill.Surcharges.Add(new DeliverectBillNamedAmountDto
                {
                    Name = "Service Charge",
                    Total = Scale(bill.Service_Charge)
                });
            }

            if (bill.Tax_VAT > 0)
            {
                deliverectBill.Taxes.Add(new DeliverectBillNamedAmountDto
                {
                    Name = "VAT",
                    Total = Scale(bill.Tax_VAT)
                });
            }

            return deliverectBill;
        }

        /// <summary>
        /// Parses the "{outletId}-{masterId}" form that GetBillByMasterIdAsync writes into Bill_ID.
        /// Empty pieces are dropped, so "7--9" parses as outlet 7 and master 9. "7-8-9" fails
        /// because it yields three parts, and both numbers must be positive.
        /// </summary>
        private static bool TryParseBillId(string billId, out long outletId, out long masterId)
        {
            outletId = 0;
            masterId = 0;

            var parts = billId.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return false;

            return long.TryParse(parts[0], out outletId) && long.TryParse(parts[1], out masterId) && outletId > 0 && masterId > 0;
        }

        /// <summary>
        /// Resolves a table code to the full bill of its newest active order. It returns
        /// HasActiveOrder false with a message instead of throwing. An unknown table, a free table
        /// and a vanished order all return the same "no active orders" message.
        /// </summary>
        public static async Task<TableBillLookupResponse> GetLatestActiveBillByTableAsync(long outletId, string tableCode)
        {
            if (outletId <= 0)
            {
                return new TableBillLookupResponse
                {
                    HasActiveOrder = false,
                    Message = "Outlet_ID is required."
                };
            }

            if (string.IsNullOrWhiteSpace(tableCode))
            {
                return new TableBillLookupResponse
                {
                    HasActiveOrder = false,
                    Message = "Table code is required."
                };
            }

            var dtId = await ResolveTableIdAsync(outletId, tableCode.Trim());
            // The lookup returns null when no active table matches; the positive check also
            // rejects a stored id of 0 or below.
            if (!dtId.HasValue || dtId.Value <= 0)
            {
                return new TableBillLookupResponse
                {
                    HasActiveOrder = false,
                    Message = "There is no active orders on this table"
                };
            }

            var masterId = await FindLatestActiveMasterIdForTableAsync(outletId, dtId.Value);
            if (!masterId.HasValue || masterId.Value <= 0)
            {
                return new TableBillLookupResponse
                {
                    HasActiveOrder = false,
                    Message = "There is no active orders on this table"
                };
            }

            var bill = await GetBillByMasterIdAsync(outletId, masterId.Value);
            if (bill == null)
            {
                return new TableBillLookupResponse
                {
                    HasActiveOrder = false,
                    Message = "There is no active orders on this table"
                };
            }

            return new TableBillLookupResponse
            {
                HasActiveOrder = true,
                Message = "Active order bill retrieved successfully.",
                Bill = bill
            };
        }

        /// <summary>
        /// Returns null for non-positive ids or when no master matches the configured customer,
        /// restaurant and outlet. It does not check Financial_Status, so a closed order reached by
        /// bill id still loads and maps with status 90.
        /// </summary>
        public static async Task<TableBillDto?> GetBillByMasterIdAsync(long outletId, long masterId)
        {
            if (outletId <= 0 || masterId <= 0)
                return null;

            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;

            var masters = await OrdersFetcherHelper.FetchOrdersMastersAsync(
                new OrderMasterFilterCriteria
                {
                    Customer_ID = customerId,
                    Restaurant_ID = restaurantId,
                    Outlet_ID = outletId,
                    Master_ID = masterId
                });

            var master = masters.FirstOrDefault();
            if (master == null)
                return null;

            var details = await OrdersFetcherHelper.FetchOrdersDetailsAsync(new OrderDetailFilterCriteria
            {
                Customer_ID = customerId,
                Restaurant_ID = restaurantId,
                Outlet_ID = outletId,
                Master_ID = masterId
            });

            // Payments are read directly from OrdersPayments rather than through
            // OrdersFetcherHelper, using the same four-part scope.
            var payments = await FetchPaymentsForOrderAsync(customerId, restaurantId, outletId, masterId);

            // DT_ID is a string on the master. A non-numeric or non-positive value becomes null
            // and skips the table-name query.
            long? dtId = long.TryParse(master.DT_ID, out var parsedDtId) && parsedDtId > 0 ? parsedDtId : null;
            string? tableName = dtId.HasValue
                ? await FetchTableNameAsync(customerId, restaurantId, outletId, dtId.Value)
                : null;

            // Currency falls back to "SAR" and the minor unit to 2. A configured minor unit of 0
            // therefore also becomes 2, and MapToDeliverectBill scales by 100.
            var settings = CloudRestaurantSettingsHelper.GetSettings(false);
            // When Value_Net is zero or negative, the grand value stands in as the net amount.
            var netAmount = master.Value_Net > 0 ? master.Value_Net : master.Value_Grand;
            var paidAmount = payments.Sum(p => p.Amount);
            // Payment rows win. The master's Payments_Value is used only when those rows sum to
            // zero or less, for example no rows and Payments_Value 40 against net 100 gives paid
            // 40.
            if (paidAmount <= 0 && master.Payments_Value > 0)
            {
                paidAmount = master.Payments_Value;
            }

            // Clamped at zero, so overpaying a net of 100 with 120 gives a total due of 0, never
            // -20.
            var totalDue = Math.Max(0m, netAmount - paidAmount);

            return new TableBillDto
            {
                Bill_ID = $"{outletId}-{master.Master_ID}",
                Outlet_ID = outletId,
                Master_ID = master.Master_ID,
                Order_Seq = master.Order_Seq,
                DT_ID = dtId,
                Table_Name = tableName,
                Financial_Status = master.Financial_Status,
                Kitchen_Status = master.Kitchen_Status,
                Open_DateTime = master.Open_DateTime,
                Close_DateTime = master.Close_DateTime,
                Currency_Symbol = string.IsNullOrWhiteSpace(settings.Currency_Symbol_PL) ? "SAR" : settings.Currency_Symbol_PL,
                Currency_Minor_Unit = settings.Currency_Minor_Unit > 0 ? settings.Currency_Minor_Unit : 2,
                Value_Gross = master.Value_Grand,
                Discount_Amount = master.Discount_Amount ?? 0,
                Discount_Remarks = master.Discount_Remarks,
                Service_Charge = master.Service_Charge ?? 0,
                Tax_VAT = master.Tax_VAT ?? 0,
                Value_Net = netAmount,
                Paid_Amount = paidAmount,
                Total_Due = totalDue,
                Items = details.Select(d => new TableBillItemDto
                {
                    Detail_ID = d.Detail_ID,
                    Item_ID = d.Item_ID,
                    Item_Name_PL = d.Item_Name_PL,
                    Item_Name_SL = d.Item_Name_SL,
                    AddOns_Names_PL = d.AddOns_Names_PL,
                    AddOns_Names_SL = d.AddOns_Names_SL,
                    Remarks = d.Remarks,
                    Quantity = 1,
                    Unit_Price = d.Item_Price,
                    Line_Total = d.Item_Price
                }).ToList(),
                Payments = payments
            };
        }

        /// <summary>
        /// Matches a table code by numeric DT_ID or by DT_Name. Only tables whose isActive is 1 or
        /// NULL qualify. WITH (NOLOCK), used in every query here, reads without shared locks and
        /// can return uncommitted rows.
        /// </summary>
        private static async Task<long?> ResolveTableIdAsync(long outletId, string tableCode)
        {
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;

            await using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            // For a non-numeric code, numericDtId is 0 and @IsNumeric is 0, which switches off the
            // id branch so only the name can match. A numeric code such as "12" can match DT_ID 12
            // or a table named "12". The query has no ORDER BY, so which row TOP 1 returns is left
            // to the server.
            var isNumeric = long.TryParse(tableCode, out var numericDtId);

            const string sql = @"
                SELECT TOP 1 DT_ID
                FROM dbo.DinnerTables WITH (NOLOCK)
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND ((@IsNumeric = 1 AND DT_ID = @NumericDtId) OR DT_Name = @TableCode)
                  AND (isActive = 1 OR isActive IS NULL);";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@IsNumeric", SqlDbType.Bit).Value = isNumeric;
            cmd.Parameters.Add("@NumericDtId", SqlDbType.BigInt).Value = numericDtId;
            cmd.Parameters.Add("@TableCode", SqlDbType.NVarChar, 100).Value = tableCode;

            var scalar = await cmd.ExecuteScalarAsync();
            // An empty result gives null, which the caller reports as no active order.
            return scalar == null || scalar == DBNull.Value ? null : Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Picks the newest open-like order on a table, with ties on Open_DateTime broken by the
        /// higher Master_ID. Unlike the outlet scan, it does not filter on Order_Kind.
        /// </summary>
        private static async Task<long?> FindLatestActiveMasterIdForTableAsync(long outletId, long dtId)
        {
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;

            await using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            const string sql = @"
                SELECT TOP 1 Master_ID
                FROM dbo.OrdersMaster WITH (NOLOCK)
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID
                  AND Financial_Status IN ('Open', 'Check', 'BeforeClose')
                ORDER BY Open_DateTime DESC, Master_ID DESC;";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;

            var scalar = await cmd.ExecuteScalarAsync();
            return scalar == null || scalar == DBNull.Value ? null : Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Lists every open-like order for the outlet with Order_Kind 1 and a positive DT_ID,
        /// newest first. Each id then costs several further queries in GetBillByMasterIdAsync.
        /// </summary>
        private static async Task<List<long>> FindAllActiveDineInMasterIdsAsync(long outletId)
        {
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;

            var masterIds = new List<long>();

            await using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            const string sql = @"
                SELECT Master_ID
                FROM dbo.OrdersMaster WITH (NOLOCK)
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Order_Kind = 1
                  AND DT_ID > 0
                  AND Financial_Status IN ('Open', 'Check', 'BeforeClose')
                ORDER BY Open_DateTime DESC, Master_ID DESC;";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // GetInt64 reads the column without conversion, so it requires Master_ID to come
                // back as a bigint.
                masterIds.Add(reader.GetInt64(0));
            }

            return masterIds;
        }

        /// <summary>
        /// Unlike ResolveTableIdAsync, this query ignores isActive, so a deactivated table still
        /// reports its name. It returns null when no row exists.
        /// </summary>
        private static async Task<string?> FetchTableNameAsync(long customerId, long restaurantId, long outletId, long dtId)
        {
            await using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            const string sql = @"
                SELECT TOP 1 DT_Name
                FROM dbo.DinnerTables WITH (NOLOCK)
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND DT_ID = @DT_ID;";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@DT_ID", SqlDbType.BigInt).Value = dtId;

            var scalar = await cmd.ExecuteScalarAsync();
            return scalar == null || scalar == DBNull.Value ? null : scalar.ToString();
        }

        /// <summary>
        /// Returns the payment rows of one order in Payment_ID order, or an empty list when there
        /// are none. The SQL replaces NULL pay option, account name and amount with '' or 0, so
        /// only Cashier_Name can be NULL.
        /// </summary>
        private static async Task<List<TableBillPaymentDto>> FetchPaymentsForOrderAsync(
            long customerId,
            long restaurantId,
            long outletId,
            long masterId)
        {
            var payments = new List<TableBillPaymentDto>();

            await using var conn = new SqlConnection(AppConfig.POSConnString);
            await conn.OpenAsync();

            const string sql = @"
                SELECT Payment_ID,
                       ISNULL(Order_PayOption, '') AS Order_PayOption,
                       ISNULL(Account_Name, '') AS Account_Name,
                       ISNULL(Amount, 0) AS Amount,
                       Cashier_Name
                FROM dbo.OrdersPayments WITH (NOLOCK)
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Master_ID = @Master_ID
                ORDER BY Payment_ID ASC;";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
            cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                payments.Add(new TableBillPaymentDto
                {
                    Payment_ID = Convert.ToInt64(reader["Payment_ID"]),
                    Pay_Option = reader["Order_PayOption"]?.ToString() ?? string.Empty,
                    Account_Name = reader["Account_Name"]?.ToString() ?? string.Empty,
                    Amount = Convert.ToDecimal(reader["Amount"]),
                    Cashier_Name = reader["Cashier_Name"] == DBNull.Value ? null : reader["Cashier_Name"].ToString()
                });
            }

            return payments;
        }
    }
}
