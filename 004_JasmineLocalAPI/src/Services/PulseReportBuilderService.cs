/*
 * Builds a point-in-time sales and operations snapshot for one outlet's current working day and
 * uploads it to the cloud. BuildAndUploadPulseAsync checks the three scope IDs, calls
 * BuildPulseJsonAsync, and POSTs the result as multipart form fields with the JSON in Pulse_Data.
 * BuildPulseJsonAsync opens one SQL connection, reads the working date first, then runs each Load*
 * query one after another, each scoped by the same IDs and mostly by that date. It merges the
 * results into a text summary, threshold alerts and a nested anonymous payload, then serializes it
 * with System.Text.Json. Every outcome except an exception is returned as a PulseUploadResult, so
 * callers get the pulse ID and JSON even when the upload is rejected.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using JasmineLocalAPI.Helpers;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Services;

/// <summary>
/// Pulse v2 engine. Issues every read against the POS database,
/// serializes the result, and uploads the JSON to the cloud POST /Pulses/ReceivePulse
/// endpoint.
/// </summary>
public sealed class PulseReportBuilderService
{
    /// <summary>
    /// Written as the top-level "v" key of the payload, so receivers can tell this layout apart
    /// from others.
    /// </summary>
    private const int JsonVersion = 2;
    /// <summary>
    /// Alert thresholds use inclusive comparisons: an oldest active order of exactly 30 minutes,
    /// occupancy of exactly 90%, 3 after-kitchen voids or 2 re-opens each raise their alert.
    /// </summary>
    private const int AlertOldestActiveMinutes = 30;
    private const int AlertOccupancyHighPct = 90;
    private const int AlertAkvHighCount = 3;
    private const int AlertReOpenHighCount = 2;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PulseReportBuilderService> _logger;

    /// <summary>
    /// Both dependencies are injected; the factory supplies the client for the single POST and the
    /// logger records the upload outcome.
    /// </summary>
    public PulseReportBuilderService(IHttpClientFactory httpClientFactory, ILogger<PulseReportBuilderService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>Builds the pulse payload and POSTs it to the cloud.</summary>
    public async Task<PulseUploadResult> BuildAndUploadPulseAsync(CancellationToken ct = default)
    {
        // The scope IDs are read once here and passed down, so every query in this pulse uses the
        // same outlet even if configuration changes mid-run.
        var customerId = AppConfig.Customer_ID;
        var restaurantId = AppConfig.Restaurant_ID;
        var outletId = AppConfig.Outlet_ID;

        // Returning before any database or network work means a zero or negative ID never reaches
        // SQL; the result carries an empty pulse ID and "{}" as JSON.
        if (customerId <= 0 || restaurantId <= 0 || outletId <= 0)
        {
            // Caller decides whether this is fatal - we still bubble up a clean failure shape.
            return new PulseUploadResult(false, "", DateTime.Now, DateTime.Today, "{}", "Customer_ID, Restaurant_ID, or Outlet_ID is not configured.");
        }

        // Any SQL exception or cancellation from the builder propagates out of this method rather
        // than becoming a failure result.
        var (pulseId, generatedAtLocal, workingDate, pulseJson) = await BuildPulseJsonAsync(customerId, restaurantId, outletId, ct);

        // Whitespace and any trailing slashes are removed before exactly one slash is added, so
        // bases ending in "/", "//" or nothing all give the same endpoint.
        var baseUrl = AppConfig.CloudServicesBaseUrl.Trim().TrimEnd('/') + "/";
        var endpoint = baseUrl + "Pulses/ReceivePulse";

        // The client comes from the factory's default configuration; no timeout or base address is
        // set here.
        var client = _httpClientFactory.CreateClient();
        // The form repeats the header values that are also inside the JSON, using the same
        // invariant formats, so the receiver can route the upload without parsing Pulse_Data.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(customerId.ToString(CultureInfo.InvariantCulture)), "Customer_ID" },
            { new StringContent(restaurantId.ToString(CultureInfo.InvariantCulture)), "Restaurant_ID" },
            { new StringContent(outletId.ToString(CultureInfo.InvariantCulture)), "Outlet_ID" },
            { new StringContent(pulseId), "Pulse_ID" },
            { new StringContent(generatedAtLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), "Generated_At_Local" },
            { new StringContent(workingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), "Working_Date" },
            { new StringContent(pulseJson, Encoding.UTF8, "application/json"), "Pulse_Data" },
        };

        // Always send the POS API key when present.
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = form };
        // The header is added only for a non-blank key; TryAddWithoutValidation skips the
        // header-value format checks.
        if (!string.IsNullOrWhiteSpace(AppConfig.CloudServicesApiKey))
            req.Headers.TryAddWithoutValidation("X-Api-Key", AppConfig.CloudServicesApiKey);

        // Network failures and cancellation thrown by SendAsync are not caught here and reach the
        // caller.
        using var resp = await client.SendAsync(req, ct);
        // The body is read before the status check so it can be logged and included in the failure
        // message.
        var body = await resp.Content.ReadAsStringAsync(ct);

        // A non-2xx status becomes a failure result that still carries the pulse ID, dates and
        // JSON, so the caller can retry or store them.
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("Pulses/ReceivePulse failed ({StatusCode}): {Body}", (int)resp.StatusCode, body);
            return new PulseUploadResult(false, pulseId, generatedAtLocal, workingDate, pulseJson, $"Cloud upload failed (HTTP {(int)resp.StatusCode}): {body}");
        }

        _logger.LogInformation("Pulse uploaded OK. Pulse_ID={PulseId}, WorkingDate={WorkingDate:yyyy-MM-dd}", pulseId, workingDate);
        return new PulseUploadResult(true, pulseId, generatedAtLocal, workingDate, pulseJson, "Pulse uploaded OK.");
    }

    /// <summary>
    /// Issues all reads and returns the shared <c>Pulse_Data</c> JSON
    /// (Situation Snapshot) used by the upload.
    /// </summary>
    public async Task<(string PulseId, DateTime GeneratedAtLocal, DateTime WorkingDate, string PulseJson)> BuildPulseJsonAsync(
        long customerId,
        long restaurantId,
        long outletId,
        CancellationToken ct = default)
    {
        // One connection serves every query below, and each loader disposes its reader before
        // returning, so the commands must stay sequential; SqlConnection does not run commands on
        // one connection at the same time.
        await using var conn = new SqlConnection(AppConfig.POSConnString);
        await conn.OpenAsync(ct);

        // The working date comes from POS settings rather than the clock and must be read first,
        // because every day-scoped loader filters on it.
        var workingDate = await GetWorkingDateAsync(conn, customerId, restaurantId, outletId, ct);
        // Captured on the local clock, so after midnight it can fall on a different calendar day
        // than the working date.
        var generatedAtLocal = DateTime.Now;
        // The "N" format gives 32 hex digits with no hyphens, upper-cased here, so each pulse gets
        // a fresh identifier.
        var pulseId = Guid.NewGuid().ToString("N").ToUpperInvariant();

        // The summary and channel mix use the same filters, so the channel Qty values add up to
        // ordersSummary.Qty.
        var ordersSummary = await LoadOrdersSummaryAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var channelMix = await LoadChannelMixAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var payments = await LoadPaymentsAsync(conn, customerId, restaurantId, outletId, workingDate, ct);

        var activeStats = await LoadActiveStatsAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var activeTop = await LoadActiveTopAsync(conn, customerId, restaurantId, outletId, workingDate, ct);

        var tablesTotalTuple = await LoadTablesTotalsAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var tablesBySection = await LoadTablesBySectionAsync(conn, customerId, restaurantId, outletId, workingDate, ct);

        // Voids and re-opens are read for the working date only and feed both the text lines and
        // the alerts.
        var (akvCount, akvValue) = await LoadAfterKitchenVoidsAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var rooCount = await LoadReOpenedOrdersCountAsync(conn, customerId, restaurantId, outletId, workingDate, ct);

        var delToday = await LoadDeliveryCompaniesTodayAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        // Sum over an empty list is 0, which later suppresses the delivery lines in the text
        // snapshot.
        var deliveryCount = delToday.Sum(x => x.Qty);
        var deliveryNet = delToday.Sum(x => x.Net);

        var delActive = await LoadDeliveryCompaniesActiveAsync(conn, customerId, restaurantId, outletId, workingDate, ct);
        var delActiveCount = delActive.Sum(x => x.Qty);
        var delActiveNet = delActive.Sum(x => x.Net);

        // When the count query reports zero, the length of the top list is used instead; that list
        // is capped at 50 rows.
        var activeCountFinal = activeStats.ActiveCount > 0 ? activeStats.ActiveCount : activeTop.Count;
        var oldestActiveMinutes = activeStats.OldestMinutes;

        var tablesTotalFinal = tablesTotalTuple.Total;
        var tablesOccupiedFinal = tablesTotalTuple.Occupied;
        // When the totals query counts no active tables but sections were returned, the section
        // rows are summed instead.
        if (tablesTotalFinal == 0 && tablesBySection.Count > 0)
        {
            tablesTotalFinal = tablesBySection.Sum(s => s.Total);
            tablesOccupiedFinal = tablesBySection.Sum(s => s.Occupied);
        }

        // The ratio is truncated, not rounded: 7 of 9 tables is 77.77…, which gives 77; with no
        // tables the percentage is 0.
        var occupancyPct = tablesTotalFinal > 0
            ? (int)Math.Truncate((double)tablesOccupiedFinal / tablesTotalFinal * 100)
            : 0;

        // Any of the loaded orders with a non-blank status other than "Pending" (case-insensitive)
        // switches the mode to "KDS"; for example statuses "", "Pending", "Ready" give KDS, while
        // only blanks and "Pending" give Printing.
        var kitchenStatusMode = activeTop.Take(50).Any(o => !string.IsNullOrWhiteSpace(o.KitchenStatus) && !string.Equals(o.KitchenStatus, "Pending", StringComparison.OrdinalIgnoreCase))
            ? "KDS"
            : "Printing";

        // Human-readable summary placed in header.Situation_Snapshot; optional lines appear only
        // when their value is non-zero, so a quiet day shows just the date, sales, orders and
        // active-order lines.
        var sb = new StringBuilder();
        sb.AppendLine("Situation Snapshot");
        // Uses the working date, not the generation date, with the invariant culture so the day
        // abbreviation is in English, followed by the local generation time.
        sb.AppendLine($"{workingDate.ToString("ddd dd/MM/yyyy", CultureInfo.InvariantCulture)} • {generatedAtLocal:HH:mm}");
        sb.AppendLine();
        sb.AppendLine($"Net Sales: {MoneyStr(ordersSummary.Net)}");
        sb.AppendLine($"Orders: {ordersSummary.Qty} • Guests: {ordersSummary.Covers} • Avg Check: {MoneyStr(ordersSummary.AvgCheck)}");
        sb.AppendLine($"Active Orders Now: {activeCountFinal}");
        if (deliveryCount > 0)
        {
            sb.AppendLine($"Delivery Companies (Today): {deliveryCount} orders • Net {MoneyStr(deliveryNet)}");
        }
        if (delActiveCount > 0)
        {
            sb.AppendLine($"Delivery Companies Active Now: {delActiveCount} orders");
        }

        if (tablesTotalFinal > 0)
        {
            sb.AppendLine($"Tables: {tablesOccupiedFinal}/{tablesTotalFinal} occupied ({occupancyPct}%)");
        }
        if (ordersSummary.Discount > 0m)
        {
            sb.AppendLine($"Discounts: {MoneyStr(ordersSummary.Discount)}");
        }
        if (akvCount > 0)
        {
            sb.AppendLine($"After-Kitchen Voids: {akvCount} ({MoneyStr(akvValue)})");
        }
        if (rooCount > 0)
        {
            sb.AppendLine($"Re-Opened Orders: {rooCount}");
        }

        // Each alert is an anonymous object with level, title and text; the list stays empty, not
        // null, when no threshold is reached.
        var alerts = new List<object>();
        if (oldestActiveMinutes >= AlertOldestActiveMinutes)
        {
            alerts.Add(new { level = "warn", title = "Old active order detected", text = $"Oldest active order is {oldestActiveMinutes} minutes." });
        }

        // The table-count check keeps the alert off when occupancy was defaulted to 0 for lack of
        // tables.
        if (tablesTotalFinal > 0 && occupancyPct >= AlertOccupancyHighPct)
        {
            alerts.Add(new { level = "info", title = "High occupancy", text = $"Occupancy is {occupancyPct}% ({tablesOccupiedFinal}/{tablesTotalFinal})." });
        }
        if (akvCount >= AlertAkvHighCount)
        {
            alerts.Add(new { level = "warn", title = "High after-kitchen voids", text = $"{akvCount} items voided after kitchen (value {MoneyStr(akvValue)})." });
        }
        if (rooCount >= AlertReOpenHighCount)
        {
            alerts.Add(new { level = "warn", title = "Orders re-opened", text = $"{rooCount} orders re-opened today." });
        }
        // Declared as object so the two shapes can share one variable; System.Text.Json serializes
        // object-typed members by their runtime type, so "reason" appears only in printing mode.
        object kitchenStatus;
        if (string.Equals(kitchenStatusMode, "Printing", StringComparison.OrdinalIgnoreCase))
        {
            kitchenStatus = new { mode = "Printing", available = false, reason = "Kitchen status is not tracked in real-time for this outlet (printing mode)." };
        }
        else
        {
            kitchenStatus = new { mode = kitchenStatusMode, available = true };
        }

        // Property names are emitted exactly as written, with mixed casing, because no naming
        // policy is set; the receiver's key lookups depend on these spellings.
        var payload = new
        {
            v = JsonVersion,
            header = new
            {
                pulse_id = pulseId,
                working_date = workingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                generated_at_local = generatedAtLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                window = "Today_To_Now",
                Customer_ID = customerId.ToString(CultureInfo.InvariantCulture),
                Restaurant_ID = restaurantId.ToString(CultureInfo.InvariantCulture),
                Outlet_ID = outletId.ToString(CultureInfo.InvariantCulture),
                Situation_Snapshot = sb.ToString().TrimEnd(),
            },
            snapshot = new
            {
                alerts,
                status = new
                {
                    net_sales = ordersSummary.Net,
                    orders_count = ordersSummary.Qty,
                    guests_count = ordersSummary.Covers,
                    avg_check = ordersSummary.AvgCheck,
                    delivery_charges = ordersSummary.DeliveryCharges,
                    discount = ordersSummary.Discount,
                    tax_vat = ordersSummary.TaxVat,
                    service_charges = 0m,
                    delivery_companies_orders_qty_today = deliveryCount,
                    delivery_companies_net_today = deliveryNet,
                    delivery_companies_orders_qty_active = delActiveCount,
                    delivery_companies_net_active = delActiveNet,
                },
                pending_orders = new
                {
                    count = activeCountFinal,
                    oldest_active_minutes = oldestActiveMinutes,
                    top = activeTop.Take(8).Select(o => new
                    {
                        Order_ID = o.MasterId,
                        Order_Number = o.OrderSeq,
                        type = o.Kind,
                        Waiter_Name = o.Waiter,
                        Cashier_Name = o.Cashier,
                        table_id = o.TableId,
                        title = o.Title,
                        subtitle = o.Subtitle,
                        opened_at = o.OpenAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        age_min = o.AgeMin,
                        items_qty = o.ItemsQty,
                        net = o.Net,
                        kitchen_status = o.KitchenStatus,
                    }).ToList(),
                    kitchen_status = kitchenStatus,
                },
                tables = new
                {
                    total = tablesTotalFinal,
                    occupied = tablesOccupiedFinal,
                    occupancy_pct = occupancyPct,
                    by_section = tablesBySection.Select(s => new
                    {
                        section = s.Section,
                        total = s.Total,
                        occupied = s.Occupied,
                        covers_now = s.CoversNow,
                    }).ToList(),
                },
                delivery_companies = new
                {
                    // Today = full day (closed + open + check). Active = open/check and not yet paid.
                    orders_qty_today = deliveryCount,
                    net_today = deliveryNet,
                    orders_qty_active = delActiveCount,
                    net_active = delActiveNet,
                    breakdown = delToday.Select(d => new
                    {
                        Order_Upper_Line = d.UpperLine,
                        orders_qty = d.Qty,
                        net_total = d.Net,
                        covers = d.Covers,
                    }).ToList(),
                    breakdown_active = delActive.Select(d => new
                    {
                        Order_Upper_Line = d.UpperLine,
                        orders_qty = d.Qty,
                        net_total = d.Net,
                        covers = d.Covers,
                        delivery_charges = d.DeliveryCharges,
                    }).ToList(),
                },
                channel_mix = channelMix.Select(c => new
                {
                    Order_Kind_Desc = c.Description,
                    orders_count = c.Qty,
                    net = c.Net,
                    covers = c.Covers,
                }).ToList(),
                payments = payments.Select(p => new
                {
                    Payment_Method = p.Method,
                    count = p.Count,
                    net = p.Total,
                }).ToList(),
                flags = new
                {
                    after_kitchen_voids = new
                    {
                        count = akvCount,
                        value = akvValue,
                    },
                    re_open_orders = new
                    {
                        count = rooCount,
                    },
                },
            },
            comparisons = new
            {
                note = "Comparative backlook is available when Yesterday/LastWeek datasets are provided.",
            },
        };

        var pulseJson = JsonSerializer.Serialize(payload);
        return (pulseId, generatedAtLocal, workingDate, pulseJson);
    }

    /// <summary>
    /// Always two decimals with a dot separator: 12.5 becomes "12.50" and 1234 becomes "1234.00",
    /// with no thousands grouping.
    /// </summary>
    private static string MoneyStr(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static void AddScopeParams(SqlCommand cmd, long customerId, long restaurantId, long outletId, DateTime? theDay = null)
    {
        cmd.Parameters.Add("@Customer_ID", System.Data.SqlDbType.BigInt).Value = customerId;
        cmd.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
        cmd.Parameters.Add("@Outlet_ID", System.Data.SqlDbType.BigInt).Value = outletId;
        if (theDay.HasValue)
        {
            // The time part is dropped, so the parameter is midnight of the working day and
            // matches Working_Date columns stored as plain dates.
            cmd.Parameters.Add("@The_Day", System.Data.SqlDbType.DateTime).Value = theDay.Value.Date;
        }
    }

    /// <summary>
    /// Reads the business day the POS is operating on; if no settings row exists or the value is
    /// NULL, today's local date is used instead.
    /// </summary>
    private static async Task<DateTime> GetWorkingDateAsync(SqlConnection conn, long customerId, long restaurantId, long outletId, CancellationToken ct)
    {
        const string sql = @"
                SELECT TOP 1 Working_Date
                FROM dbo.POSGeneralSettings
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, customerId, restaurantId, outletId);
        var o = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalar yields null for no rows and DBNull for a NULL value; both fall back to
        // DateTime.Today.
        return o != null && o != System.DBNull.Value ? Convert.ToDateTime(o).Date : DateTime.Today;
    }

    /// <summary>
    /// Totals for closed orders only, excluding Order_Kind 5 and the 'Forced Closed' pay option;
    /// AVG is cast to DECIMAL(10,2), so net sales of 100 over 3 checks give 33.33.
    /// </summary>
    private static async Task<(decimal Net, int Qty, int Covers, decimal AvgCheck, decimal DeliveryCharges, decimal Discount, decimal TaxVat)> LoadOrdersSummaryAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        const string sql = @"
                SELECT COUNT(1) AS Total_Qty,
                       ISNULL(SUM(Delivery_Charges), 0) AS Delivery_Charges,
                       ISNULL(SUM(Discount), 0) AS Discount,
                       ISNULL(SUM(Tax_VAT), 0) AS Tax_VAT,
                       ISNULL(SUM(Value_Net), 0) AS Value_Net,
                       ISNULL(SUM(Order_Covers), 0) AS Order_Covers,
                       ISNULL(CAST(AVG(Value_Net) AS DECIMAL(10,2)), 0) AS Avg_Net_Value_Per_Check
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Financial_Status = 'Closed'
                  AND Order_Kind <> 5
                  AND Order_PayOption <> 'Forced Closed';";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY returns one row even when nothing matches, with COUNT 0
        // and the ISNULL sums 0.
        if (await r.ReadAsync(ct))
        {
            // The tuple order differs from the column order: Net is column 4, Qty 0, Covers 5,
            // AvgCheck 6, DeliveryCharges 1, Discount 2 and TaxVat 3; reordering the SELECT
            // requires updating these indexes.
            return (
                r.GetDecimal(4),
                r.GetInt32(0),
                r.GetInt32(5),
                r.GetDecimal(6),
                r.GetDecimal(1),
                r.GetDecimal(2),
                r.GetDecimal(3)
            );
        }

        return (0m, 0, 0, 0m, 0m, 0m, 0m);
    }

    /// <summary>
    /// Splits the same closed-order set as the summary by Order_Kind, ordered by the numeric kind,
    /// so rows appear in kind order rather than alphabetically by description.
    /// </summary>
    private static async Task<List<(string Description, int Qty, decimal Net, int Covers)>> LoadChannelMixAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        var rows = new List<(string, int, decimal, int)>();
        const string sql = @"
                SELECT ISNULL(Order_Kind_Desc, '') AS Order_Kind_Desc,
                       COUNT(1) AS Total_Qty,
                       ISNULL(SUM(Value_Net), 0) AS Value_Net,
                       ISNULL(SUM(Order_Covers), 0) AS Order_Covers
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Financial_Status = 'Closed'
                  AND Order_PayOption <> 'Forced Closed'
                  AND Order_Kind <> 5
                GROUP BY Order_Kind, Order_Kind_Desc
                ORDER BY Order_Kind, Order_Kind_Desc;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            rows.Add((r.GetString(0), r.GetInt32(1), r.GetDecimal(2), r.GetInt32(3)));
        }
        return rows;
    }

    /// <summary>
    /// Counts and sums rows of OrdersPayments per pay option for the working day, with no
    /// order-status filter; the count is of payment rows as stored in that table.
    /// </summary>
    private static async Task<List<(string Method, int Count, decimal Total)>> LoadPaymentsAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        var rows = new List<(string, int, decimal)>();
        const string sql = @"
                SELECT ISNULL(Order_PayOption, '') AS Payment_Method,
                       COUNT(1) AS Orders_Count,
                       ISNULL(SUM(Amount), 0) AS Net_Total
                FROM dbo.OrdersPayments
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                GROUP BY Order_PayOption
                ORDER BY Order_PayOption;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            rows.Add((r.GetString(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        return rows;
    }

    /// <summary>
    /// With no matching orders MIN is NULL, so DATEDIFF is NULL and ISNULL turns the age into 0,
    /// which never triggers the old-order alert.
    /// </summary>
    private static async Task<(int ActiveCount, int OldestMinutes)> LoadActiveStatsAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        // Counts and ages the same orders as the top list, every kind.
        const string sql = @"
                SELECT COUNT(1) AS Active_Count,
                       ISNULL(DATEDIFF(MINUTE, MIN(Open_DateTime), GETDATE()), 0) AS Oldest_Minutes
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Financial_Status IN ('Open', 'Check')
                  AND ISNULL(NULLIF(Order_PayOption, ''), 'Pending') = 'Pending';";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
        {
            return (r.GetInt32(0), r.GetInt32(1));
        }
        return (0, 0);
    }

    /// <summary>
    /// One pending order row as loaded; the first eight become pending_orders.top in the payload,
    /// where OpenAt is written as null when absent.
    /// </summary>
    private sealed record ActiveTopRow(
        long MasterId,
        int OrderSeq,
        string Kind,
        string Waiter,
        string Cashier,
        int TableId,
        string Title,
        string Subtitle,
        DateTime? OpenAt,
        int AgeMin,
        int ItemsQty,
        decimal Net,
        string KitchenStatus);

    /// <summary>
    /// Returns up to 50 pending orders, oldest first, so the first eight sent in the payload are
    /// the longest-waiting ones.
    /// </summary>
    private static async Task<List<ActiveTopRow>> LoadActiveTopAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        var rows = new List<ActiveTopRow>();
        const string sql = @"
                SELECT TOP (50)
                       Master_ID, Order_Seq, ISNULL(Order_Kind_Desc, ''), ISNULL(Waiter_Name, ''),
                       ISNULL(Cashier_Name, ''), ISNULL(TRY_CAST(DT_ID AS INT), 0),
                       ISNULL(Order_Upper_Line, ''), ISNULL(Order_Downer_Line, ''),
                       Open_DateTime, ISNULL(Order_ItemsQty, 0), ISNULL(Value_Net, 0),
                       ISNULL(Kitchen_Status, '')
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Financial_Status IN ('Open', 'Check')
                  AND ISNULL(NULLIF(Order_PayOption, ''), 'Pending') = 'Pending'
                ORDER BY Open_DateTime ASC;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            DateTime? openAt = r.IsDBNull(8) ? null : r.GetDateTime(8);
            // Age is measured on the application's clock, unlike the oldest-minutes value, which
            // uses the database server's GETDATE(); truncation means 12.7 minutes reads as 12, and
            // an open time in the future clamps to 0.
            var age = openAt.HasValue ? (int)Math.Max(0, (DateTime.Now - openAt.Value).TotalMinutes) : 0;
            // Order_Seq and the item quantity go through GetValue and Convert.ToInt32, so any
            // numeric SQL type is accepted; DT_ID arrives already cast, with non-numeric values as
            // 0.
            rows.Add(new ActiveTopRow(
                r.GetInt64(0),
                r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.GetInt32(5),
                r.GetString(6),
                r.GetString(7),
                openAt,
                age,
                Convert.ToInt32(r.GetValue(9)),
                r.GetDecimal(10),
                r.GetString(11)));
        }
        return rows;
    }

    /// <summary>
    /// Counts active tables for the outlet as they are now; it is not day-scoped, which is why no
    /// day is passed to AddScopeParams.
    /// </summary>
    private static async Task<(int Total, int Occupied)> LoadTablesTotalsAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        const string sql = @"
                SELECT COUNT(1) AS Total_Tables,
                       SUM(CASE WHEN t.isOccupied = 1 THEN 1 ELSE 0 END) AS Occupied_Tables
                FROM dbo.DinnerTables t
                WHERE t.Customer_ID = @Customer_ID
                  AND t.Restaurant_ID = @Restaurant_ID
                  AND t.Outlet_ID = @Outlet_ID
                  AND t.isActive = 1;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
        {
            // SUM over zero rows is NULL, so occupied becomes 0 while COUNT is already 0.
            return (r.GetInt32(0), r.IsDBNull(1) ? 0 : r.GetInt32(1));
        }
        return (0, 0);
    }

    /// <summary>
    /// The CTE totals covers per table from pending Open/Check orders of Order_Kind 1 with a
    /// positive DT_ID; the per-table grouping makes each table join at most one covers row, so
    /// covers are not double-counted.
    /// </summary>
    private static async Task<List<(string Section, int Total, int Occupied, int CoversNow)>> LoadTablesBySectionAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        var rows = new List<(string, int, int, int)>();
        // The filters trim and upper-case status and pay option, so padded or lower-case values
        // still match here, unlike the exact comparisons in the other active-order queries.
        const string sql = @"
                WITH ActiveDineIn AS
                (
                    SELECT DT_ID, SUM(ISNULL(Order_Covers, 0)) AS Covers_Now
                    FROM dbo.OrdersMasterView
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND CAST(Working_Date AS DATE) = CAST(@The_Day AS DATE)
                      AND LTRIM(RTRIM(Financial_Status)) IN ('Open', 'Check')
                      AND UPPER(LTRIM(RTRIM(ISNULL(NULLIF(Order_PayOption, ''), 'Pending')))) = 'PENDING'
                      AND DT_ID > 0
                      AND Order_Kind = 1
                    GROUP BY DT_ID
                )
                SELECT s.Section_Name,
                       COUNT(t.DT_ID) AS Total_Tables,
                       SUM(CASE WHEN t.isOccupied = 1 THEN 1 ELSE 0 END) AS Occupied_Tables,
                       ISNULL(SUM(a.Covers_Now), 0) AS Covers_Now
                FROM dbo.DinnerSections s
                LEFT JOIN dbo.DinnerTables t
                    ON t.Section_ID = s.Section_ID
                   AND t.Customer_ID = s.Customer_ID
                   AND t.Restaurant_ID = s.Restaurant_ID
                   AND t.Outlet_ID = s.Outlet_ID
                   AND t.isActive = 1
                LEFT JOIN ActiveDineIn a ON a.DT_ID = t.DT_ID
                WHERE s.Customer_ID = @Customer_ID
                  AND s.Restaurant_ID = @Restaurant_ID
                  AND s.Outlet_ID = @Outlet_ID
                  AND s.isActive = 1
                GROUP BY s.Section_ID, s.Section_Name
                ORDER BY s.Section_Name;";

        // LEFT JOINs keep sections without active tables: COUNT(t.DT_ID) gives 0 and the occupied
        // SUM is NULL, which the reader maps to 0.
        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            rows.Add((r.GetString(0), r.GetInt32(1), r.IsDBNull(2) ? 0 : r.GetInt32(2), r.GetInt32(3)));
        }
        return rows;
    }

    /// <summary>
    /// Each voided item row counts once and its Item_Price adds to the value; CONVERT(date, …)
    /// compares calendar dates, ignoring any time part in Void_WorkingDate.
    /// </summary>
    private static async Task<(int Count, decimal Value)> LoadAfterKitchenVoidsAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        const string sql = @"
                SELECT COUNT(1), ISNULL(SUM(Item_Price), 0)
                FROM dbo.AfterKitchenVoids
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND CONVERT(date, Void_WorkingDate) = CONVERT(date, @The_Day);";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
        {
            return (r.GetInt32(0), r.GetDecimal(1));
        }
        return (0, 0m);
    }

    /// <summary>
    /// A single COUNT, so ExecuteScalar returns an int; the null and DBNull checks default to 0.
    /// </summary>
    private static async Task<int> LoadReOpenedOrdersCountAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        const string sql = @"
                SELECT COUNT(1)
                FROM dbo.ReOpenedOrders
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND CONVERT(date, Working_Date) = CONVERT(date, @The_Day);";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        var o = await cmd.ExecuteScalarAsync(ct);
        return o != null && o != System.DBNull.Value ? Convert.ToInt32(o) : 0;
    }

    /// <summary>Today: delivery orders (Order_Kind=6) in this outlet's WorkingDate, including closed.</summary>
    private static async Task<List<(string UpperLine, int Qty, decimal Net, int Covers)>> LoadDeliveryCompaniesTodayAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        // Includes Open, Check and Closed kind-6 orders grouped by Order_Upper_Line; a blank or
        // NULL pay option counts as 'Pending', so only 'Forced Closed' orders are excluded.
        var rows = new List<(string, int, decimal, int)>();
        const string sql = @"
                SELECT ISNULL(Order_Upper_Line, ''), COUNT(1), ISNULL(SUM(Value_Net), 0), ISNULL(SUM(Order_Covers), 0)
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Order_Kind = 6
                  AND ISNULL(NULLIF(Order_PayOption, ''), 'Pending') <> 'Forced Closed'
                  AND Financial_Status IN ('Open', 'Check', 'Closed')
                GROUP BY Order_Upper_Line
                ORDER BY Order_Upper_Line;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            rows.Add((r.GetString(0), r.GetInt32(1), r.GetDecimal(2), r.GetInt32(3)));
        }
        return rows;
    }

    /// <summary>Active: delivery orders still Open/Check and not paid.</summary>
    private static async Task<List<(string UpperLine, int Qty, decimal Net, int Covers, decimal DeliveryCharges)>> LoadDeliveryCompaniesActiveAsync(
        SqlConnection conn, long cid, long rid, long oid, DateTime day, CancellationToken ct)
    {
        // Same grouping as the daily list but limited to unpaid Open/Check orders, and it also
        // sums Delivery_Charges, which only breakdown_active carries.
        var rows = new List<(string, int, decimal, int, decimal)>();
        const string sql = @"
                SELECT ISNULL(Order_Upper_Line, ''), COUNT(1), ISNULL(SUM(Value_Net), 0),
                       ISNULL(SUM(Order_Covers), 0), ISNULL(SUM(Delivery_Charges), 0)
                FROM dbo.OrdersMasterView
                WHERE Customer_ID = @Customer_ID
                  AND Restaurant_ID = @Restaurant_ID
                  AND Outlet_ID = @Outlet_ID
                  AND Working_Date = @The_Day
                  AND Order_Kind = 6
                  AND Financial_Status IN ('Open', 'Check')
                  AND ISNULL(NULLIF(Order_PayOption, ''), 'Pending') = 'Pending'
                GROUP BY Order_Upper_Line
                ORDER BY Order_Upper_Line;";

        await using var cmd = new SqlCommand(sql, conn);
        AddScopeParams(cmd, cid, rid, oid, day);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            rows.Add((r.GetString(0), r.GetInt32(1), r.GetDecimal(2), r.GetInt32(3), r.GetDecimal(4)));
        }
        return rows;
    }
}
