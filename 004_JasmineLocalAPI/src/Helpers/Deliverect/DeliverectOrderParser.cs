/*
 * Turns a raw order webhook JSON body into a point-of-sale order request plus a summary record,
 * and reports payload problems through a status/message tuple instead of throwing.
 * ParseOrderPayloadAsync runs the whole process. It deserializes and validates the body, then
 * opens one SqlConnection and passes it to every lookup helper. With that connection it resolves
 * the channel name and delivery company, the order kind, tips, banner lines, remarks, menu and
 * add-on metadata, per-unit item rows, mapped extra fees and a flat recap JSON. Money arrives as
 * integers in minor units and is always divided by a factor of 10 to the payload's decimal digits.
 * Channel names are kept in a process-wide concurrent cache shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// Core business parser/normalizer translating raw Deliverect webhooks into strict Jasmine POS structures.
    /// </summary>
    public static class DeliverectOrderParser
{
    /// <summary>
    /// Resolves a human-readable channel name (e.g. Talabat, Deliveroo, Just Eat) from the
    /// dbo.DeliverectChannels master catalog using the Deliverect channel ID.
    /// If not found/empty in DB, falls back to standard Deliverect fallback names.
    /// </summary>
    public static async Task<string> ResolveChannelNameAsync(SqlConnection connection, int channelId)
    {
        // The int ID is widened to long because both the cache and the BigInt query parameter are
        // keyed on long. A cache hit returns without touching the database, and an entry holding
        // only whitespace is treated as a miss.
        long channelKey = channelId;
        if (ChannelNameCache.TryGetValue(channelKey, out string? cachedName) && !string.IsNullOrWhiteSpace(cachedName))
        {
            return cachedName;
        }

        // Any failure of the catalog query, such as a missing table, a closed connection or a
        // timeout, is logged and swallowed. The order then still gets a name from the fallback
        // table below.
        try
        {
            // TOP 1 returns a single value even if the catalog holds several rows for one ID. The
            // value is trimmed, and a blank name counts the same as no row.
            string query = "SELECT TOP 1 [Channel_Name] FROM [dbo].[DeliverectChannels] WHERE [Channel_ID] = @Channel_ID;";
            using (SqlCommand cmd = new SqlCommand(query, connection))
            {
                cmd.Parameters.Add("@Channel_ID", System.Data.SqlDbType.BigInt).Value = channelKey;
                object? result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    string resolved = result.ToString()?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        // Only non-blank names reach the cache, so the lookup at the top can rely
                        // on stored values being usable.
                        ChannelNameCache[channelKey] = resolved;
                        return resolved;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"Warning: Failed to query DeliverectChannels for Channel_ID {channelId}: {ex.Message}");
        }

        // Fallback names are cached as well. Once an ID has been resolved, the catalog is not
        // queried for it again for the life of the process. For example, ID 99 with no catalog row
        // returns "Channel_99" on this call and on every later call.
        string fallback = ResolveFallbackChannelName(channelId);
        ChannelNameCache[channelKey] = fallback;
        return fallback;
    }

    /// <summary>
    /// Cached Channel Names Registry
    /// Caches the resolved Channel_Name from the DeliverectChannels catalog across requests
    /// to optimize webhook processing latency.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, string> ChannelNameCache = 
        new System.Collections.Concurrent.ConcurrentDictionary<long, string>();

        /// <summary>
        /// Returns a sensible default human-readable name for well-known Deliverect channel IDs.
        /// </summary>
    public static string ResolveFallbackChannelName(int channelId)
    {
        // Listed IDs map to fixed names. Any other value, including 0 or a negative number,
        // becomes "Channel_" followed by the number, so the result is never empty.
        return channelId switch
        {
            2 => "Talabat",
            3 => "Deliveroo",
            4 => "Just Eat",
            5 => "Uber Eats",
            6 => "Glovo",
            7 => "DoorDash",
            8 => "HungerStation",
            9 => "Jahez",
            10 => "Careem Now",
            11 => "Noon Food",
            12 => "Cari",
            13 => "The Chefz",
            14 => "Snoonu",
            15 => "Rafeeq",
            16 => "Ninja",
            17 => "Keeta",
            _ => $"Channel_{channelId}"
        };
    }

    /// <summary>
    /// Orchestrates the deserialization and normalization pipeline.
    /// Translates raw Deliverect webhook JSON payload into sealed CreateOrderWithDetailsRequest structures,
    /// fully computing amounts, channel mappings, kitchen banners, item expansions, add-ons, and flat tags.
    /// </summary>
    public static async Task<(string Status, string Message, ParsedDeliverectOrder? ParsedOrder)> ParseOrderPayloadAsync(
        string rawJson,
        string? connectionString = null)
    {
        DebugHelper.Print("===============================================================================");
        DebugHelper.Print($" DELIVERECT PARSER PIPELINE: Ingestion Started at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        DebugHelper.Print("===============================================================================");

        // A blank body is rejected before deserialization is attempted. Callers branch on the
        // returned status strings, such as "InvalidPayload" and "JsonParseError".
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            DebugHelper.Print("DELIVERECT PARSER ERROR: Raw webhook payload body is null or empty.");
            return ("InvalidPayload", "Payload body is empty.", null);
        }

        DeliverectOrderWebhookPayload? payload;
        try
        {
            // Case-insensitive matching lets camelCase JSON bind to the DTO properties.
            // AllowReadingFromString also accepts numbers sent as quoted strings, so "price":
            // "1250" reads as 1250.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            };
            payload = JsonSerializer.Deserialize<DeliverectOrderWebhookPayload>(rawJson, options);
        }
        catch (Exception ex)
        {
            // Malformed JSON and type mismatches end here. The exception message goes back in the
            // result tuple instead of being rethrown.
            DebugHelper.Print($"DELIVERECT PARSER ERROR: JSON Deserialization failed: {ex.Message}");
            return ("JsonParseError", $"Failed to deserialize Deliverect payload: {ex.Message}", null);
        }

        // A body that is the literal JSON null deserializes to a null payload. That case and a
        // missing or blank id are both rejected.
        if (payload == null || string.IsNullOrWhiteSpace(payload.Id))
        {
            DebugHelper.Print("DELIVERECT PARSER ERROR: Payload missing required _id property.");
            return ("InvalidPayload", "Order payload missing required _id attribute.", null);
        }

        // The paid flag must be present, as either true or false. It feeds the company lookup and
        // the driver-tip rule below, so a missing flag rejects the order instead of taking a
        // default.
        if (payload.OrderIsAlreadyPaid == null)
        {
            return ("InvalidPayload", "Order payload missing required orderIsAlreadyPaid flag.", null);
        }

        bool isPaid = payload.OrderIsAlreadyPaid.Value;

        DebugHelper.Print($"STAGE 1 OK: Deserialized Order ID '{payload.Id}' | Channel {payload.Channel} | Location '{payload.Location}' | Status {payload.Status}");

        // An explicit connection string overrides the configured one. The connection is opened
        // once, shared by every later query, and disposed when the method returns on any path.
        // Failures while opening it are not caught here.
        string effectiveConnString = connectionString ?? AppConfig.POSConnString;
        using var connection = new SqlConnection(effectiveConnString);
        await connection.OpenAsync();

        // 1. Resolve Session Scope (Customer, Restaurant, Outlet) from appsettings configuration.
        long customerId = AppConfig.Customer_ID;
        // Every local query below is scoped by these three configured IDs.
        long restaurantId = AppConfig.Restaurant_ID;
        long outletId = AppConfig.Outlet_ID;

        // 2. Resolve Delivery Company (local database lookup)
        string channelName = await ResolveChannelNameAsync(connection, payload.Channel);
        DebugHelper.Print($"STAGE 2.1: Channel Name resolved to '{channelName}' for Channel_ID {payload.Channel}");

        // The catalog or fallback name is passed in. The company's own name replaces it only when
        // a company was found (ID above zero) and the returned name is not blank. The receivables
        // account is carried only into the summary record.
        var (companyId, resolvedChannelName, receivablesAccount) = await DeliveryCompaniesCloudService.ResolveCompanyFromLocalDbAsync(
            connection, customerId, restaurantId, payload.ChannelLink, payload.Channel, channelName, null, isPaid);

        if (companyId > 0 && !string.IsNullOrWhiteSpace(resolvedChannelName))
        {
            channelName = resolvedChannelName;
        }

        DebugHelper.Print($"STAGE 2.2: Delivery Company mapping -> Company_ID: {companyId}, Name: '{channelName}', Account: {receivablesAccount}");

        // 3. Compute Delivery Charges, Discounts, and Payment amounts
        decimal factor = (decimal)Math.Pow(10, payload.DecimalDigits > 0 ? payload.DecimalDigits : 2);
        // Amounts arrive as integers in minor units. With DecimalDigits 3 the factor is 1000, so a
        // DeliveryCost of 1500 becomes 1.500. Zero or negative digits fall back to 2, so the same
        // 1500 becomes 15.00.
        decimal deliveryCharges = (decimal)payload.DeliveryCost / factor;
        // The discount is made positive, so a payload value of -300 or 300 at factor 100 both give
        // 3.00.
        decimal discountTotal = Math.Abs((decimal)payload.DiscountTotal) / factor;

        // Due is scaled only when a payment block exists and Due is positive; otherwise it is 0.
        // The figure is logged only, and the pay option stays "Pending" whatever it is.
        decimal paymentDue = payload.Payment != null && payload.Payment.Due > 0 ? (decimal)payload.Payment.Due / factor : 0m;
        string orderPayOption = "Pending";

        DebugHelper.Print($"STAGE 3: Currency Factor: {factor} | Delivery Charges: {deliveryCharges:F3} | Discount: {discountTotal:F3} | PaymentDue: {paymentDue:F3} ({orderPayOption})");

        // 4. Resolve Display Order Number (prefer displayID)
        string displayOrderNumber = !string.IsNullOrWhiteSpace(payload.ChannelOrderDisplayId)
            ? payload.ChannelOrderDisplayId.Trim()
            : (!string.IsNullOrWhiteSpace(payload.ChannelOrderId) ? payload.ChannelOrderId.Trim() : payload.Id);

        // The display number prefers the channel display ID, then the channel order ID, then the
        // integrator's own id, trimming the first two. The id cannot be blank because it was
        // validated above. For example, a blank display ID and a channel order ID of " A12 " give
        // "A12".
        DebugHelper.Print($"STAGE 4: Display Order Number resolved to '{displayOrderNumber}' (DisplayId: '{payload.ChannelOrderDisplayId ?? string.Empty}', ChannelOrderId: '{payload.ChannelOrderId ?? string.Empty}')");

        // 5. Resolve Order Types / Kinds
        int orderType = payload.OrderType;
        // The courier's delivery mode is lower-cased. A missing courier block or a blank value
        // becomes "channel", which falls into the default branch below as a channel-courier
        // delivery.
        string deliveryBy = payload.Courier != null && !string.IsNullOrWhiteSpace(payload.Courier.DeliveryBy)
            ? payload.Courier.DeliveryBy.Trim().ToLowerInvariant()
            : "channel";

        long orderKind = 6; // Default: Delivery_Deliverect
        string? tableName = null;
        // addressId stays 0 unless a direct delivery resolves a positive ID further down.
        long addressId = 0;

        // Authoritative resolved master record for Dine-In table
        long resolvedDtId = 0;
        string? resolvedTableName = null;
        string? resolvedSectionName = null;

        // Order type codes map to order kinds as follows. Type 3 becomes dine-in (kind 1), and
        // types 1, 4 and 5 become pickup (kind 2). Every other value is a delivery, split by who
        // delivers. For example, type 2 with courier "Restaurant" gives kind 3, while type 2 with
        // no courier gives kind 6.
        switch (orderType)
        {
            case 3:
                orderKind = 1; // Dine-In
                // Table text that is only whitespace becomes null. That skips the database lookup,
                // and DT_ID is then null in the request.
                tableName = !string.IsNullOrWhiteSpace(payload.Table) ? payload.Table.Trim() : null;
                
                // Resolve master table record directly from DinnerTables
                if (!string.IsNullOrWhiteSpace(tableName))
                {
                    try
                    {
                        // The payload table text is matched against the table name or against the
                        // table ID rendered as text, so "12" finds a table named "12" or the table
                        // with DT_ID 12. Sections are LEFT JOINed and wrapped in ISNULL, so a
                        // table without a section still matches with an empty section name.
                        string tableSqlQuery = @"
                                SELECT TOP 1 DT.DT_ID, DT.DT_Name, ISNULL(DS.Section_Name, '') AS Section_Name
                                FROM DinnerTables DT
                                LEFT JOIN DinnerSections DS ON DT.Section_ID = DS.Section_ID
                                WHERE DT.Customer_ID = @CustomerID 
                                  AND DT.Restaurant_ID = @RestaurantID 
                                  AND DT.Outlet_ID = @OutletID
                                  AND (DT.DT_Name = @TableParam OR CAST(DT.DT_ID AS NVARCHAR(32)) = @TableParam);";
                        
                        using (var cmdTable = new SqlCommand(tableSqlQuery, connection))
                        {
                            cmdTable.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                            cmdTable.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                            cmdTable.Parameters.Add("@OutletID", System.Data.SqlDbType.BigInt).Value = outletId;
                            cmdTable.Parameters.Add("@TableParam", System.Data.SqlDbType.NVarChar, 50).Value = tableName;
                            
                            using (var reader = await cmdTable.ExecuteReaderAsync())
                            {
                                if (await reader.ReadAsync())
                                {
                                    // Reader ordinals follow the SELECT list order. When no row
                                    // matches, resolvedDtId stays 0 and both names stay null. The
                                    // banner then uses the raw table text, and DT_ID falls back to
                                    // parsing that text as a number.
                                    resolvedDtId = reader.GetInt64(0);
                                    resolvedTableName = reader.GetString(1);
                                    resolvedSectionName = reader.GetString(2);
                                }
                            }
                        }
                        DebugHelper.Print($"STAGE 5 (Dine-In): Table '{tableName}' resolved -> DT_ID: {resolvedDtId}, Table: '{resolvedTableName ?? string.Empty}', Section: '{resolvedSectionName ?? string.Empty}'");
                    }
                    catch (Exception exTable)
                    {
                        // A failed table lookup is only logged. The order continues as dine-in
                        // with the unresolved table text.
                        DebugHelper.Print($"STAGE 5 Warning: Failed to resolve Dine-In table '{tableName}': {exTable.Message}");
                    }
                }
                break;
            case 1:
            case 4:
            case 5:
                orderKind = 2; // Pickup_Deliverect
                break;
            default:
                // deliveryBy is already lower-cased, so this matches "restaurant" in any casing
                // sent by the payload.
                if (string.Equals(deliveryBy, "restaurant", StringComparison.OrdinalIgnoreCase))
                {
                    orderKind = 3; // Direct_Delivery
                    // The customer's name, phone and address parts go to the address resolver,
                    // with three slots passed as null. Only a positive returned ID is kept, and
                    // the returned mobile is used only in the log line.
                    var (_, fMobile, fAddrId) = await AddressIDResolver.ResolveAddressIdAsync(
                            customerId, restaurantId, 
                            payload.Customer?.Name, payload.Customer?.PhoneNumber,
                            payload.DeliveryAddress?.City, payload.DeliveryAddress?.Area,
                            payload.DeliveryAddress?.Street, null, null, null,
                            payload.DeliveryAddress?.ExtraAddressInfo);
                    if (fAddrId > 0) addressId = fAddrId;
                    DebugHelper.Print($"STAGE 5 (Direct Delivery): Resolved Address_ID = {addressId} ({fMobile})");
                }
                else
                {
                    orderKind = 6; // Delivery_Deliverect (Uber, Careem, Talabat Pro, etc.)
                }
                break;
        }

        // 6. Compute Tips
        decimal tip = Math.Max(payload.Tip, 0) / factor;
        decimal driverTip = Math.Max(payload.DriverTip, 0) / factor;

        // The driver tip is added only when the restaurant handles the order itself (dine-in,
        // pickup or direct delivery) and the order is already paid; the customer tip is kept
        // either way. For channel couriers (kind 6), only the customer tip is kept. Any other kind
        // gets no tip.
        decimal tipAmount = orderKind switch
        {
            1 or 2 or 3 => tip + (isPaid ? driverTip : 0m),
            6 => tip,
            _ => 0m
        };

        DebugHelper.Print($"STAGE 5 OK: Resolved Order_Kind = {orderKind} (DeliveryBy: '{deliveryBy}')");

        // 7. Normalize & Extract Universal Customer Contact
        string dcCustomerName = payload.Customer?.Name?.Trim() ?? string.Empty;
        // The name and mobile are trimmed and default to empty strings, never null. They feed the
        // banner's lower line and the request's customer contact fields.
        string dcCustomerMobile = payload.Customer?.EffectivePhoneNumber?.Trim() ?? string.Empty;

        // Check if Deliverect synthesized the email (e.g. 971XXXXXXXXX@deliverect.com)
        if (string.IsNullOrWhiteSpace(dcCustomerMobile) && !string.IsNullOrWhiteSpace(payload.Customer?.Email))
        {
            // This runs only when no phone number came through. It accepts only an email whose
            // whole local part is 7 to 15 digits, optionally led by '+', at the integrator's
            // domain; those digits become the mobile. Any other email leaves the mobile empty.
            var match = System.Text.RegularExpressions.Regex.Match(payload.Customer.Email.Trim(), @"^(\+?[0-9]{7,15})@deliverect\.com$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                dcCustomerMobile = match.Groups[1].Value;
                DebugHelper.Print($"STAGE 6: Recovered phone from Deliverect synthesized email '{payload.Customer.Email}' -> '{dcCustomerMobile}'");
            }
        }

        DebugHelper.Print($"STAGE 6: Universal Customer Contact -> Name: '{dcCustomerName}', Mobile: '{dcCustomerMobile}'");

        // 8. Build Kitchen Banner Lines
        string orderUpperLine = $"{channelName} ({displayOrderNumber})";
        // The upper line is always the channel name followed by the display number in parentheses,
        // for example "Channel_99 (A12)".
        string orderDownerLine;

        // Dine-in shows the section and table. Every other kind shows whichever of the customer
        // name and mobile are present, and falls back to the channel name followed by "Order".
        switch (orderKind)
        {
            case 1: // Dine_In
                // Database section and table names win over the payload text. When nothing
                // matched, payload table "12" gives "Dine-In - 12", and no table text at all gives
                // "Dine-In - Table".
                string sectionName = !string.IsNullOrWhiteSpace(resolvedSectionName) ? resolvedSectionName.Trim() : "Dine-In";
                string tableNameFinal = !string.IsNullOrWhiteSpace(resolvedTableName) ? resolvedTableName.Trim() : (!string.IsNullOrWhiteSpace(tableName) ? tableName.Trim() : "Table");
                orderDownerLine = $"{sectionName} - {tableNameFinal}";
                break;
            case 2: // Pickup
            case 3: // Direct_Delivery
            case 4: // Delivery_WebSite
            case 5: // Takeaway
            case 6: // Delivery_Deliverect
                // With both values present the line is "name - mobile". With only one present it
                // is just that value, and with neither it is, for example, "Channel_99 Order".
                if (!string.IsNullOrWhiteSpace(dcCustomerName) && !string.IsNullOrWhiteSpace(dcCustomerMobile))
                {
                    orderDownerLine = $"{dcCustomerName} - {dcCustomerMobile}";
                }
                else if (!string.IsNullOrWhiteSpace(dcCustomerName))
                {
                    orderDownerLine = dcCustomerName;
                }
                else if (!string.IsNullOrWhiteSpace(dcCustomerMobile))
                {
                    orderDownerLine = dcCustomerMobile;
                }
                else
                {
                    orderDownerLine = $"{channelName} Order";
                }
                break;
            default:
                if (!string.IsNullOrWhiteSpace(dcCustomerName) && !string.IsNullOrWhiteSpace(dcCustomerMobile))
                {
                    orderDownerLine = $"{dcCustomerName} - {dcCustomerMobile}";
                }
                else if (!string.IsNullOrWhiteSpace(dcCustomerName))
                {
                    orderDownerLine = dcCustomerName;
                }
                else if (!string.IsNullOrWhiteSpace(dcCustomerMobile))
                {
                    orderDownerLine = dcCustomerMobile;
                }
                else
                {
                    orderDownerLine = $"{channelName} Order";
                }
                break;
        }

        DebugHelper.Print($"STAGE 7 OK: Banner Lines -> Upper: '{orderUpperLine}' | Downer: '{orderDownerLine}'");

        // 9. Parse Pickup & Delivery Times
        DateTime? pickupTime = ParseDateTime(payload.PickupTime);
        // Blank or unparseable times become null, and null shows as ASAP in the remarks.
        DateTime? deliveryTime = ParseDateTime(payload.DeliveryTime);

        // 10. Build Master Remarks
        string masterRemarks = string.Empty;

        // The remarks prefix uses day/month/year with a 12-hour clock and AM/PM in the invariant
        // culture. Pickup uses the pickup time, both delivery kinds use the delivery time and
        // dine-in gets a fixed tag. For example, a kind 6 order without a delivery time starts
        // with "[Delivery: ASAP]".
        if (orderKind == 2)
        {
            string pAt = pickupTime.HasValue
                ? pickupTime.Value.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture)
                : "ASAP";
            masterRemarks = $"[Pickup: {pAt}]";
        }
        else if (orderKind == 3 || orderKind == 6)
        {
            string dAt = deliveryTime.HasValue
                ? deliveryTime.Value.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture)
                : "ASAP";
            masterRemarks = $"[Delivery: {dAt}]";
        }
        else if (orderKind == 1)
        {
            masterRemarks = "[Dine-In]";
        }

        // The trimmed note is appended after a single space. A pickup with no time and the note
        // "No onions" therefore reads "[Pickup: ASAP] No onions".
        string customerNote = !string.IsNullOrWhiteSpace(payload.Note) ? payload.Note.Trim() : string.Empty;
        if (!string.IsNullOrWhiteSpace(customerNote))
        {
            masterRemarks = masterRemarks + " " + customerNote;
        }

        DebugHelper.Print($"STAGE 8 OK: Master_Remarks -> '{masterRemarks}'");

        // 11. Validate order has items
        if (payload.Items == null || payload.Items.Count == 0)
        {
            // Items are checked only after the channel, company, table and address lookups, so
            // those calls have already run when an order is rejected here.
            DebugHelper.Print("DELIVERECT PARSER ERROR: Order contains zero line items.");
            return ("InvalidPayload", "Order payload contains no items.", null);
        }

        // 12. Gather item PLUs and AddOn PLUs to perform a single local lookup each
        var allItemPlus = new HashSet<long>();
        var addonPluIds = new HashSet<long>();

        // Each distinct numeric PLU is collected once, so the menu and add-on tables are each read
        // with a single query. PLUs that are not numeric are left out here and later get no
        // metadata.
        foreach (var item in payload.Items)
        {
            if (long.TryParse(item.Plu, out long itemPluLong))
            {
                allItemPlus.Add(itemPluLong);
            }

            if (item.SubItems != null)
            {
                foreach (var sub in item.SubItems)
                {
                    // A leading "MOD_" in any case is stripped, so "MOD_123" and "123" both look
                    // up add-on 123. The expansion loop below strips the prefix the same way, and
                    // the two must stay in step.
                    string subPluStr = sub.Plu.StartsWith("MOD_", StringComparison.OrdinalIgnoreCase)
                        ? sub.Plu.Substring(4)
                        : sub.Plu;

                    if (long.TryParse(subPluStr, out long subPluLong))
                    {
                        addonPluIds.Add(subPluLong);
                    }
                }
            }
        }

        DebugHelper.Print($"STAGE 9.1: Fetching metadata for {allItemPlus.Count} items and {addonPluIds.Count} add-ons...");

        // Each helper returns an empty map for an empty ID set without querying. IDs with no
        // matching row simply have no entry.
        var itemsMetadata = await FetchItemsAsync(connection, customerId, restaurantId, allItemPlus);
        var addonsMetadata = await FetchAddOnsAsync(connection, customerId, restaurantId, addonPluIds);

        // 13. Expand line items into flattened quantity plates
        var orderItems = new List<OrderItemDto>();

        foreach (var deliverectItem in payload.Items)
        {
            // A PLU that is not numeric becomes 0, both as the lookup key and as Menu_Item_ID,
            // while Item_PLU keeps the raw payload text.
            long itemPlu = long.TryParse(deliverectItem.Plu, out long parsedPlu) ? parsedPlu : 0;

            itemsMetadata.TryGetValue(itemPlu, out ItemMetadata? itemMeta);

            // Local names win over payload names. The payload name is used only when no metadata
            // row exists. A matched row whose name column is NULL yields an empty string, because
            // the fetch helper maps NULL to empty.
            string itemNamePL = itemMeta?.NamePL ?? deliverectItem.Name;
            string itemNameSL = itemMeta?.NameSL ?? deliverectItem.Name;
            // The charged unit price comes from the payload, not from the local menu price.
            decimal baseItemPrice = (decimal)deliverectItem.Price / factor;

            // Compile add-ons metadata for this specific item
            var addonPlusList = new List<long>();
            var addonNamesPlList = new List<string>();
            var addonNamesSlList = new List<string>();
            decimal addonsTotalPrice = 0m;

            if (deliverectItem.SubItems != null && deliverectItem.SubItems.Count > 0)
            {
                foreach (var sub in deliverectItem.SubItems)
                {
                    string subPluStr = sub.Plu.StartsWith("MOD_", StringComparison.OrdinalIgnoreCase)
                        ? sub.Plu.Substring(4)
                        : sub.Plu;

                    long subPluLong = long.TryParse(subPluStr, out long parsedSubPlu) ? parsedSubPlu : 0;

                    addonsMetadata.TryGetValue(subPluLong, out AddOnMetadata? addonMeta);

                    string addonNamePL = addonMeta?.NamePL ?? sub.Name;
                    string addonNameSL = addonMeta?.NameSL ?? sub.Name;
                    decimal subBasePrice = (decimal)sub.Price / factor;

                    // Each add-on unit is recorded separately. A sub-item with quantity 2 appears
                    // twice in the ID and name lists and adds its price twice. Sub.Price is
                    // treated as a per-unit price, and zero or negative quantities count as 1.
                    int subQty = sub.Quantity > 0 ? sub.Quantity : 1;
                    for (int q = 0; q < subQty; q++)
                    {
                        addonPlusList.Add(subPluLong);
                        addonNamesPlList.Add(addonNamePL);
                        addonNamesSlList.Add(addonNameSL);
                        addonsTotalPrice += subBasePrice;
                    }
                }
            }

            // IDs are joined with commas and names with '#'. For example, add-on 123 taken twice
            // gives "123,123". Empty lists become null on the DTO instead of empty strings.
            string joinedAddonIds = string.Join(",", addonPlusList);
            string joinedAddonNamesPl = string.Join("#", addonNamesPlList);
            string joinedAddonNamesSl = string.Join("#", addonNamesSlList);

            // At factor 100, an item Price of 500 with that double add-on at Price 50 gives 5.00 +
            // 1.00 = 6.00 per unit. The add-on total is not multiplied by the line quantity,
            // because each unit becomes its own row.
            decimal totalItemPrice = baseItemPrice + addonsTotalPrice;
            string? instructions = !string.IsNullOrWhiteSpace(deliverectItem.Remark)
                ? deliverectItem.Remark.Trim()
                : null;

            // A line with quantity 2 produces two rows, each with Qty 1 and the full 6.00, for
            // 12.00 in total. A zero or negative quantity produces one row. All rows from one line
            // share the same Integrator_Line_ID.
            int lineQty = deliverectItem.Quantity > 0 ? deliverectItem.Quantity : 1;
            for (int i = 1; i <= lineQty; i++)
            {
                // Price and TaxedPrice are set to the same figure. Cost, revenue and cost accounts
                // and the category ID come only from local metadata and default to 0, and the
                // category kind defaults to "Food".
                orderItems.Add(new OrderItemDto
                {
                    Menu_Category_Kind = itemMeta?.CategoryKind ?? "Food",
                    Menu_Category_ID = itemMeta?.CategoryId ?? 0,
                    Menu_Item_ID = itemPlu,
                    Menu_Item_Name_PL = itemNamePL,
                    Menu_Item_Name_SL = itemNameSL,
                    Ordered_Item_Cost = itemMeta?.Cost ?? 0m,
                    Ordered_Item_Price = totalItemPrice,
                    Ordered_Item_TaxedPrice = totalItemPrice,
                    Ordered_Item_Qty = 1,
                    Ordered_Item_Instructions = instructions,

                    Revenue_Account = itemMeta?.RevenueAccount ?? 0,
                    Cost_Account = itemMeta?.CostAccount ?? 0,

                    Ordered_Item_AddOns_IDs = !string.IsNullOrEmpty(joinedAddonIds) ? joinedAddonIds : null,
                    Ordered_Item_AddOns_Names_PL = !string.IsNullOrEmpty(joinedAddonNamesPl) ? joinedAddonNamesPl : null,
                    Ordered_Item_AddOns_Names_SL = !string.IsNullOrEmpty(joinedAddonNamesSl) ? joinedAddonNamesSl : null,

                    Integrator_Line_ID = deliverectItem.Id,
                    Item_PLU = deliverectItem.Plu
                });
            }
        }

        DebugHelper.Print($"STAGE 9.2 OK: Expanded into {orderItems.Count} line item plates.");

        // 13.5 Build Deliverect Extra Fees (Delivery Bag, Service Charge, Small Order) JSON
        var (extraFeesJson, valueExtraFees) = await BuildDeliverectExtraFeesAsync(
            connection,
            customerId,
            restaurantId,
            outletId,
            payload,
            factor);

        // 14. Serialize the Flat Operational JSON Blob
        string operationalJson = BuildFlatOperationalJson(payload, factor, customerNote, pickupTime, deliveryTime);
        DebugHelper.Print($"STAGE 10 OK: Built flat operational JSON ({operationalJson.Length} characters).");

        // 15. Calculate Kitchen Status state machine (Auto-Accept & Auto-Print)
        string kitchenStatus = "New";
        bool isAutoAccept = AppConfig.Deliverect_Auto_Accept;
        bool isAutoPrint = AppConfig.Deliverect_Auto_Print;

        // The two configuration flags give three states. With auto-accept off the status is "New".
        // With accept on but print off it is "Accepted". With both on it is the preparation
        // status, which is the only one that sets SendToKitchen. Auto-print has no effect while
        // auto-accept is off.
        if (!isAutoAccept)
        {
            kitchenStatus = "New";
        }
        else if (!isAutoPrint)
        {
            kitchenStatus = "Accepted";
        }
        else
        {
            kitchenStatus = "Under Preperation";
        }

        // This is a case-insensitive comparison against the same literal assigned above, so the
        // two strings must be changed together.
        bool sendToKitchen = string.Equals(kitchenStatus, "Under Preperation", StringComparison.OrdinalIgnoreCase);
        DebugHelper.Print($"STAGE 11 OK: State Machine -> Kitchen_Status: '{kitchenStatus}' (AutoAccept={isAutoAccept}, AutoPrint={isAutoPrint}, SendToKitchen={sendToKitchen})");

        // 16. Assemble CreateOrderWithDetailsRequest DTO structure
        var createOrderRequest = new CreateOrderWithDetailsRequest
        {
            Customer_ID = customerId,
            Restaurant_ID = restaurantId,
            Outlet_ID = outletId,
            Order_Kind = orderKind,
            Order_Origin = 4, // Origin_Deliverect
            Waiter_Name = "Deliverect",
            DT_ID = resolvedDtId > 0 ? resolvedDtId.ToString() : (long.TryParse(tableName, out long fallbackNumTableId) ? fallbackNumTableId.ToString() : null),
            Order_Covers = 1,
            Order_Upper_Line = orderUpperLine,
            Order_Downer_Line = orderDownerLine,
            Master_Remarks = masterRemarks,
            Delivery_Charges = deliveryCharges,
            Discount = discountTotal,
            Order_Tips = tipAmount,
            Extra_Fees_Json = extraFeesJson,
            Value_ExtraFees = valueExtraFees,
            Address_ID = addressId,
            Company_ID = (orderKind == 3) ? 0L : companyId,
            DC_Customer_Name = dcCustomerName,
            DC_Customer_Mobile = dcCustomerMobile,
            DC_Customer_Email = !string.IsNullOrWhiteSpace(payload.Customer?.Email) ? payload.Customer.Email.Trim() : null,
            Financial_Status = "Open",
            Kitchen_Status = kitchenStatus,
            Order_PayOption = "Pending",
            SendToKitchen = sendToKitchen,
            Integrator_Name = "Deliverect",
            Integrator_Order_ID = payload.Id,
            Platform_Channel_ID = payload.Channel,
            Channel_Order_ID = payload.ChannelOrderId,
            Channel_Order_Display_ID = displayOrderNumber,
            Operational_Payload_Json = operationalJson,
            Items = orderItems
        };

        // In the request above, DT_ID takes the resolved table ID, then the payload table text if
        // it is numeric, and otherwise null. Company_ID is forced to 0 for direct delivery, while
        // this record keeps the resolved company. The record also carries fields the request
        // lacks: location, raw status (the source of IsCancellation), receivables account and the
        // paid flag.
        var result = new ParsedDeliverectOrder
        {
            DeliverectOrderId = payload.Id,
            LocationId = payload.Location,
            ChannelId = payload.Channel,
            ChannelName = channelName,
            ChannelOrderId = payload.ChannelOrderId,
            ChannelOrderDisplayId = displayOrderNumber,
            RawStatus = payload.Status,
            CompanyId = companyId,
            ReceivablesAccount = receivablesAccount,
            AddressId = addressId,
            OrderKind = orderKind,
            OrderPayOption = orderPayOption,
            KitchenStatus = kitchenStatus,
            IsAlreadyPaid = isPaid,
            DeliveryCharges = deliveryCharges,
            DiscountTotal = discountTotal,
            PickupTime = pickupTime,
            DeliveryTime = deliveryTime,
            OperationalPayloadJson = operationalJson,
            CreateOrderRequest = createOrderRequest
        };

        DebugHelper.Print("===============================================================================");
        DebugHelper.Print($" DELIVERECT PARSER PIPELINE: Ingestion SUCCESS for Order '{displayOrderNumber}' ({orderItems.Count} plates)");
        DebugHelper.Print("===============================================================================");

        // This is the only path that returns a non-null parsed order.
        return ("Success", "Order payload successfully parsed.", result);
    }

    /// <summary>
    /// Resolves Deliverect order fees (e.g. Bag Fee, Service Charge, Small Order Fee)
    /// through the configured mapping table and fee master data, resolving target
    /// account and tax rule definitions, and computes standard Extra_Fees_Json structure.
    /// </summary>
    private static async Task<(string? ExtraFeesJson, decimal TotalExtraFees)> BuildDeliverectExtraFeesAsync(
        SqlConnection connection,
        long customerId,
        long restaurantId,
        long outletId,
        DeliverectOrderWebhookPayload payload,
        decimal factor)
    {
        // The three fee keys are processed in this fixed order, so mapped fees appear in the JSON
        // in that order. Keys with no active mapping are left out.
        var feesToProcess = new[]
        {
            ("serviceCharge", payload.ServiceCharge),
            ("bagFee", payload.BagFee),
            ("smallOrderFee", payload.SmallOrderFee)
        };

        // Currency precision and outlet VAT rate from the restaurant settings
        int decimals = CloudRestaurantSettingsHelper.Currency_Minor_Unit;
        // Rounding digits come from the currency's minor unit. The outlet VAT percentage applies
        // to any fee whose tax rate source is the outlet. Both values are read once per call.
        decimal outletVatPct = CloudRestaurantSettingsHelper.Sales_VAT_Percentage;

        var feeObjects = new List<Dictionary<string, object?>>();
        decimal totalExtraFees = 0m;

        foreach (var (feeKey, rawAmount) in feesToProcess)
        {
            // A zero or negative raw amount skips the query, so a fee missing from the payload is
            // never looked up.
            if (rawAmount <= 0) continue;

            // The amount is scaled and then rounded to the currency digits. For example, a raw
            // 1050 at factor 1000 with 3 digits gives 1.050.
            decimal feeAmount = TaxCalculatorHelper.RoundCurrency((decimal)rawAmount / factor, decimals);

            // Lookup mapped fee in DeliverectFeesMapping & RestaurantFees
            string cmdSql = @"
                SELECT TOP (1)
                    m.Fee_ID,
                    rf.Fee_Name_PL,
                    rf.Fee_Name_SL,
                    rf.Calculation_Method,
                    rf.Amount,
                    rf.Percentage,
                    rf.Price_Includes_VAT,
                    rf.Tax_Category,
                    rf.Tax_Rate_Source,
                    rf.Tax_Percentage,
                    rf.Tax_Exemption_Reason_Code,
                    rf.Tax_Exemption_Reason,
                    rf.Account_ID,
                    rf.Unique_Per_Order
                FROM dbo.DeliverectFeesMapping m
                INNER JOIN dbo.RestaurantFees rf
                    ON  rf.Customer_ID   = m.Customer_ID
                    AND rf.Restaurant_ID = m.Restaurant_ID
                    AND rf.Fee_ID        = m.Fee_ID
                WHERE m.Customer_ID        = @Customer_ID
                  AND m.Restaurant_ID      = @Restaurant_ID
                  AND m.Outlet_ID          = @Outlet_ID
                  AND m.Deliverect_Fee_Key = @Deliverect_Fee_Key
                  AND m.isActive           = 1
                  AND rf.isActive          = 1;";

            // A row qualifies only if an active mapping for this outlet and key joins to an active
            // fee of the same customer and restaurant. Reader ordinals below follow the SELECT
            // list, so reordering its columns means updating them too.
            using (var cmd = new SqlCommand(cmdSql, connection))
            {
                cmd.Parameters.Add("@Customer_ID", System.Data.SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@Outlet_ID", System.Data.SqlDbType.BigInt).Value = outletId;
                cmd.Parameters.Add("@Deliverect_Fee_Key", System.Data.SqlDbType.NVarChar, 100).Value = feeKey;

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        // Only columns 9 to 11 are checked for NULL; every other column is read
                        // directly.
                        long id = reader.GetInt64(0);
                        string namePl = reader.GetString(1);
                        string nameSl = reader.GetString(2);
                        string calculationMethod = reader.GetString(3);
                        decimal fixedAmt = reader.GetDecimal(4);
                        decimal percentageVal = reader.GetDecimal(5);
                        bool priceIncludesVat = reader.GetBoolean(6);
                        string taxCat = reader.GetString(7);
                        string taxRateSrc = reader.GetString(8);
                        decimal? taxPctVal = reader.IsDBNull(9) ? null : reader.GetDecimal(9);
                        string? taxExemptionReasonCode = reader.IsDBNull(10) ? null : reader.GetString(10);
                        string? taxExemptionReason = reader.IsDBNull(11) ? null : reader.GetString(11);
                        long accId = reader.GetInt64(12);
                        bool uniquePerOrder = reader.GetBoolean(13);

                        // Only the "Standard Rated" category carries tax. Its rate is the outlet
                        // VAT when the source is "Outlet", and otherwise the fee's own percentage.
                        // A null or negative rate counts as 0, and every other category gets 0%.
                        decimal resolvedTaxRate = 0m;
                        if (string.Equals(taxCat.Trim(), "Standard Rated", StringComparison.OrdinalIgnoreCase))
                        {
                            resolvedTaxRate = string.Equals(taxRateSrc.Trim(), "Outlet", StringComparison.OrdinalIgnoreCase)
                                ? Math.Max(0m, outletVatPct)
                                : Math.Max(0m, taxPctVal ?? 0m);
                        }

                        decimal amountExcl, vatAmt, amountIncl;
                        // At 3 digits and 5%, an inclusive 1.050 splits into 1.000 net and 0.050
                        // VAT. An exclusive 1.000 adds 0.050 VAT to reach 1.050. In the inclusive
                        // case VAT is found by subtraction, so net plus VAT always equals the
                        // payload amount.
                        if (resolvedTaxRate <= 0)
                        {
                            amountExcl = feeAmount;
                            vatAmt = 0m;
                            amountIncl = feeAmount;
                        }
                        else if (priceIncludesVat)
                        {
                            amountIncl = feeAmount;
                            amountExcl = TaxCalculatorHelper.RoundCurrency(amountIncl / (1m + (resolvedTaxRate / 100m)), decimals);
                            vatAmt = amountIncl - amountExcl;
                        }
                        else
                        {
                            amountExcl = feeAmount;
                            vatAmt = TaxCalculatorHelper.RoundCurrency(amountExcl * (resolvedTaxRate / 100m), decimals);
                            amountIncl = amountExcl + vatAmt;
                        }

                        // The total sums the VAT-inclusive amounts and becomes Value_ExtraFees on
                        // the order.
                        totalExtraFees += amountIncl;

                        // The fee's configured amount, percentage and calculation method are
                        // copied as they stand. The charged figures are the ones derived from the
                        // payload, and qty is always 1.
                        feeObjects.Add(new Dictionary<string, object?>
                        {
                            ["feeId"] = id,
                            ["feeNamePL"] = namePl,
                            ["feeNameSL"] = nameSl,
                            ["deliverectFeeKey"] = feeKey,
                            ["calculationMethod"] = calculationMethod,
                            ["amount"] = fixedAmt,
                            ["percentage"] = percentageVal,
                            ["priceIncludesVat"] = priceIncludesVat,
                            ["taxCategory"] = taxCat,
                            ["taxRateSource"] = taxRateSrc,
                            ["resolvedTaxPercentage"] = resolvedTaxRate,
                            ["taxExemptionReasonCode"] = string.IsNullOrWhiteSpace(taxExemptionReasonCode) ? null : taxExemptionReasonCode.Trim(),
                            ["taxExemptionReason"] = string.IsNullOrWhiteSpace(taxExemptionReason) ? null : taxExemptionReason.Trim(),
                            ["accountId"] = accId,
                            ["uniquePerOrder"] = uniquePerOrder,
                            ["qty"] = 1,
                            ["amountExcludingVat"] = amountExcl,
                            ["vatAmount"] = vatAmt,
                            ["amountIncludingVat"] = amountIncl
                        });
                        
                        // Mapped and skipped fees are both written to the console and to the debug
                        // log.
                        string mappedLog = $"[DeliverectOrderParser] Fee mapped -> Extra_Fees_Json: {feeKey} -> Fee_ID={id} ('{namePl}'), Account_ID={accId}, Excl={amountExcl:F3}, VAT={vatAmt:F3}, Incl={amountIncl:F3}";
                        Console.WriteLine(mappedLog);
                        DebugHelper.Print(mappedLog);
                    }
                    else
                    {
                        string skipLog = $"[DeliverectOrderParser] Fee unmapped or inactive: {feeKey}, Amount={feeAmount:F3} (skipped)";
                        Console.WriteLine(skipLog);
                        DebugHelper.Print(skipLog);
                    }
                }
            }
        }

        // When no fee was mapped, the result is null JSON and 0, so Extra_Fees_Json stays null
        // instead of holding an empty list.
        if (feeObjects.Count == 0)
        {
            return (null, 0m);
        }

        // The resulting shape is {"version":1,"fees":[...]}, with each fee's keys exactly as
        // written above.
        var wrapper = new
        {
            version = 1,
            fees = feeObjects
        };

        string json = JsonSerializer.Serialize(wrapper);
        return (json, totalExtraFees);
    }

    /// <summary>
    /// Serializes a clean key-value pair recap of operational Deliverect fields
    /// and amounts into a single un-nested JSON string.
    /// </summary>
    public static string BuildFlatOperationalJson(
        DeliverectOrderWebhookPayload payload,
        decimal factor,
        string customerNote,
        DateTime? pickupTime,
        DateTime? deliveryTime)
    {
        // Null values serialize as JSON null. Amounts are invariant "F3" strings such as "1.500",
        // and non-positive fee, delivery and tip values are written as "0.000". Times use the
        // round-trip "o" format.
        var recap = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["pickupTime"] = pickupTime?.ToString("o", CultureInfo.InvariantCulture),
            ["deliveryTime"] = deliveryTime?.ToString("o", CultureInfo.InvariantCulture),
            ["deliveryIsAsap"] = (payload.DeliveryIsAsap == true) ? "true" : "false",
            ["courierDeliveryBy"] = payload.Courier?.DeliveryBy?.Trim(),
            ["courierName"] = payload.Courier?.Name?.Trim(),
            ["courierPhone"] = payload.Courier?.Phone?.Trim(),
            ["customerEmail"] = payload.Customer?.Email?.Trim(),
            ["customerAccessCode"] = payload.Customer?.PhoneAccessCode?.Trim(),
            ["addressStreet"] = payload.DeliveryAddress?.Street?.Trim(),
            ["addressArea"] = payload.DeliveryAddress?.Area?.Trim(),
            ["addressCity"] = payload.DeliveryAddress?.City?.Trim(),
            ["addressNotes"] = payload.DeliveryAddress?.ExtraAddressInfo?.Trim(),
            ["bagFee"] = payload.BagFee > 0 ? ((decimal)payload.BagFee / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["serviceCharge"] = payload.ServiceCharge > 0 ? ((decimal)payload.ServiceCharge / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["smallOrderFee"] = payload.SmallOrderFee > 0 ? ((decimal)payload.SmallOrderFee / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["deliveryCost"] = payload.DeliveryCost > 0 ? ((decimal)payload.DeliveryCost / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["tip"] = payload.Tip > 0 ? ((decimal)payload.Tip / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["driverTip"] = (Math.Max(payload.DriverTip, 0) / factor).ToString("F3", CultureInfo.InvariantCulture),
            ["discountTotal"] = payload.DiscountTotal != 0 ? (Math.Abs((decimal)payload.DiscountTotal) / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["orderNotes"] = !string.IsNullOrWhiteSpace(customerNote) ? customerNote : null,
            ["isAlreadyPaid"] = payload.OrderIsAlreadyPaid.HasValue ? payload.OrderIsAlreadyPaid.Value.ToString().ToLowerInvariant() : null,
            ["paymentAmount"] = payload.Payment != null ? ((decimal)payload.Payment.Amount / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["paymentDue"] = payload.Payment != null ? ((decimal)payload.Payment.Due / factor).ToString("F3", CultureInfo.InvariantCulture) : "0.000",
            ["paymentType"] = payload.Payment != null ? payload.Payment.Type.ToString(CultureInfo.InvariantCulture) : "0",
            ["paymentRebate"] = (payload.Payment != null && payload.Payment.Rebate != 0 ? (Math.Abs((decimal)payload.Payment.Rebate) / factor) : (payload.DiscountTotal != 0 ? (Math.Abs((decimal)payload.DiscountTotal) / factor) : 0m)).ToString("F3", CultureInfo.InvariantCulture)
        };

        // The rebate uses the payment's own rebate when it is non-zero, otherwise the order
        // discount, as an absolute value in both cases. The driver tip is clamped at 0. Without a
        // payment block, the payment amounts are "0.000" and the type is "0".
        return JsonSerializer.Serialize(recap, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Looks up the requested menu items in the local dbo.MenusItems table.
    /// </summary>
    private static async Task<Dictionary<long, ItemMetadata>> FetchItemsAsync(
        SqlConnection connection,
        long customerId,
        long restaurantId,
        HashSet<long> itemIds)
    {
        var result = new Dictionary<long, ItemMetadata>();
        // An empty ID set returns an empty map without running a query.
        if (itemIds.Count == 0) return result;

        // The IDs are longs, so the joined text holds only digits, minus signs and commas, such as
        // "101,205". Only the customer and restaurant IDs are bound as parameters.
        string joinedPlus = string.Join(",", itemIds);
        // The LEFT JOIN to category links can return several rows for one item. The loop below
        // overwrites by key, so the last row read decides CategoryId. An item with no link gets
        // category 0 and kind "Food".
        string query = $@"
                SELECT 
                    i.[Item_ID],
                    i.[Item_Name_PL],
                    i.[Item_Name_SL],
                    i.[Price],
                    i.[Cost],
                    i.[Cost_Policy],
                    i.[Recipe_ID],
                    i.[RawItem_ID],
                    i.[Revenue_Account],
                    i.[Cost_Account],
                    ISNULL(i.[Selective_TAX_Percentage], 0),
                    ISNULL(ic.[Category_ID], 0),
                    ISNULL(i.[Category_Kind], N'Food')
                FROM [dbo].[MenusItems] i
                LEFT JOIN [dbo].[MenusItemsInCategories] ic 
                    ON i.[Customer_ID] = ic.[Customer_ID] AND i.[Restaurant_ID] = ic.[Restaurant_ID] AND i.[Item_ID] = ic.[Item_ID]
                WHERE i.[Customer_ID] = @CustomerID 
                  AND i.[Restaurant_ID] = @RestaurantID 
                  AND i.[Item_ID] IN ({joinedPlus});";

        using (var cmd = new SqlCommand(query, connection))
        {
            cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;

            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // Rows are keyed by Item_ID, which is the number the PLU parsed to. NULL
                    // columns map to the same defaults that ItemMetadata initializes with.
                    long itemId = reader.GetInt64(0);
                    result[itemId] = new ItemMetadata
                    {
                        NamePL = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        NameSL = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        Price = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                        Cost = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                        CostPolicy = reader.IsDBNull(5) ? "Fixed Cost" : reader.GetString(5),
                        RecipeId = reader.IsDBNull(6) ? 0L : reader.GetInt64(6),
                        RawItemId = reader.IsDBNull(7) ? 0L : reader.GetInt64(7),
                        RevenueAccount = reader.IsDBNull(8) ? 0L : reader.GetInt64(8),
                        CostAccount = reader.IsDBNull(9) ? 0L : reader.GetInt64(9),
                        SelectiveTaxPercentage = reader.IsDBNull(10) ? 0m : reader.GetDecimal(10),
                        CategoryId = reader.IsDBNull(11) ? 0L : reader.GetInt64(11),
                        CategoryKind = reader.IsDBNull(12) ? "Food" : reader.GetString(12)
                    };
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up the requested add-on names and amounts in the local dbo.MenusAddOns table.
    /// </summary>
    private static async Task<Dictionary<long, AddOnMetadata>> FetchAddOnsAsync(
        SqlConnection connection,
        long customerId,
        long restaurantId,
        HashSet<long> addonIds)
    {
        var result = new Dictionary<long, AddOnMetadata>();
        // This uses the same batching as FetchItemsAsync, keyed by AddOn_ID, which is the PLU with
        // any MOD_ prefix removed. The caller takes names from this map, while the charged prices
        // come from the payload.
        if (addonIds.Count == 0) return result;

        string joinedPlus = string.Join(",", addonIds);
        string query = $@"
                SELECT 
                    [AddOn_ID],
                    [AddOn_Name_PL],
                    [AddOn_Name_SL],
                    [Price],
                    [Cost]
                FROM [dbo].[MenusAddOns]
                WHERE [Customer_ID] = @CustomerID 
                  AND [Restaurant_ID] = @RestaurantID 
                  AND [AddOn_ID] IN ({joinedPlus});";

        using (var cmd = new SqlCommand(query, connection))
        {
            cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;

            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // A duplicate AddOn_ID row overwrites the earlier one. NULL names become empty
                    // strings, and NULL amounts become 0.
                    long addonId = reader.GetInt64(0);
                    result[addonId] = new AddOnMetadata
                    {
                        NamePL = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        NameSL = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        Price = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                        Cost = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4)
                    };
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Holds one menu row from FetchItemsAsync. The parser reads names, cost, the two accounts,
    /// category ID and category kind from it.
    /// </summary>
    public class ItemMetadata
    {
        public string NamePL { get; set; } = string.Empty;
        public string NameSL { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public string CostPolicy { get; set; } = "Fixed Cost";
        public long RecipeId { get; set; }
        public long RawItemId { get; set; }
        public long RevenueAccount { get; set; }
        public long CostAccount { get; set; }
        public decimal SelectiveTaxPercentage { get; set; }
        public long CategoryId { get; set; }
        public string CategoryKind { get; set; } = "Food";
    }

    /// <summary>
    /// Holds one add-on row. A NULL name in the database becomes an empty string here, which then
    /// replaces the payload name in the order.
    /// </summary>
    public class AddOnMetadata
    {
        public string NamePL { get; set; } = string.Empty;
        public string NameSL { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
    }

    /// <summary>
    /// Result record containing the fully computed parser pipeline output.
    /// </summary>
    public class ParsedDeliverectOrder
    {
        public string DeliverectOrderId { get; set; } = string.Empty;
        public string LocationId { get; set; } = string.Empty;
        public int ChannelId { get; set; }
        public string ChannelName { get; set; } = string.Empty;
        public string? ChannelOrderId { get; set; }
        public string? ChannelOrderDisplayId { get; set; }
        public int RawStatus { get; set; }

        /// <summary>
        /// Indicates whether this Deliverect webhook represents an order cancellation (status code 100).
        /// </summary>
        public bool IsCancellation => RawStatus == 100;

        public long CompanyId { get; set; }
        public long ReceivablesAccount { get; set; }
        public long AddressId { get; set; }

        public long OrderKind { get; set; }
        /// <summary>
        /// These defaults apply only to instances built elsewhere. The parser always sets the pay
        /// option to "Pending" and sets the kitchen status from the auto-accept flags.
        /// </summary>
        public string OrderPayOption { get; set; } = "Mobile App Company";
        public string KitchenStatus { get; set; } = "Pending";
        public bool IsAlreadyPaid { get; set; } = true;

        public decimal DeliveryCharges { get; set; }
        public decimal DiscountTotal { get; set; }

        public DateTime? PickupTime { get; set; }
        public DateTime? DeliveryTime { get; set; }

        public string? OperationalPayloadJson { get; set; }

        /// <summary>
        /// The mapped DTO containing all parsed fields (Extra_Fees_Json, etc.) ready for database insertion.
        /// </summary>
        public CreateOrderWithDetailsRequest CreateOrderRequest { get; set; } = new CreateOrderWithDetailsRequest();
    }

    /// <summary>
    /// Formats the embedded webhook address dictionary block into a clean single-line string.
    /// </summary>
    public static string? FormatAddress(DeliverectOrderAddressDto? addr)
    {
        // A null address yields null.
        if (addr == null) return null;

        // Blank parts are skipped, and the notes are wrapped in parentheses as a separate
        // comma-joined part. For example, street "A", city "C" and notes "N" give "A, C, (N)". If
        // every part is blank the result is null.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(addr.Street)) parts.Add(addr.Street.Trim());
        if (!string.IsNullOrWhiteSpace(addr.Area)) parts.Add(addr.Area.Trim());
        if (!string.IsNullOrWhiteSpace(addr.City)) parts.Add(addr.City.Trim());
        if (!string.IsNullOrWhiteSpace(addr.ExtraAddressInfo)) parts.Add($"({addr.ExtraAddressInfo.Trim()})");

        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// Parses ISO-8601/DateTime date strings into localized DateTime values.
    /// </summary>
    public static DateTime? ParseDateTime(string? dateStr)
    {
        // A blank string yields null without attempting a parse.
        if (string.IsNullOrWhiteSpace(dateStr)) return null;

        // An offset-aware parse is tried first, so strings ending in Z or in an offset are
        // converted to this machine's local time. Strings without an offset also parse here and
        // are taken as local.
        if (DateTimeOffset.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto))
        {
            return dto.LocalDateTime;
        }

        // This is reached only when the offset parse fails. A UTC-kind result is converted to
        // local time, and any other kind is returned unchanged.
        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
        {
            return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        }

        // An unparseable string yields null, which the order remarks show as ASAP.
        return null;
    }
}
}
