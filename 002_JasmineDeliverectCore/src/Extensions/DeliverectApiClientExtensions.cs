/*
 * Wraps the Local API's Deliverect order, settings, fee, settlement and heartbeat endpoints as
 * extension methods on JasmineLocalApiClient. Each method builds a request with CreateRequest,
 * sends it through the client's HttpClient and turns the reply into a DTO, a list or a result
 * tuple. The three order reads at the top throw on a non-2xx status through
 * EnsureSuccessStatusCode. The later helpers catch failures and return null, an empty list or a
 * failure result with a message. Order actions go through CreateOrderActionRequest and
 * SendOrderActionWithCodeAsync, which check both the HTTP status and a JSON success flag.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jasmine.Deliverect.Core.DTOs;
using Jasmine.Outlet.Core.Services;

namespace Jasmine.Deliverect.Core.Extensions;

/// <summary>
/// Typed Deliverect helpers that extend the shared Local API client.
/// They share the same HttpClient, base URL and API key as POS calls.
/// </summary>
public static class DeliverectApiClientExtensions
{
    public static async Task<List<DeliverectActiveOrderDto>> GetActiveDeliverectOrdersAsync(
        this JasmineLocalApiClient client)
    {
        // This method has no try/catch, unlike most helpers below. A transport error, or a non-2xx
        // status raised by EnsureSuccessStatusCode, reaches the caller as an exception.
        using var req = client.CreateRequest(HttpMethod.Get, "DeliverectOrders/active");
        using var resp = await client.HttpClient.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null, which becomes an empty list. An empty or
        // malformed body throws JsonException instead.
        return await resp.Content.ReadFromJsonAsync<List<DeliverectActiveOrderDto>>(JasmineLocalApiClient.DefaultJsonOptions)
               ?? [];
    }

    /// <summary>
    /// Full order details (items, pricing). history=true reads the order from history;
    /// forPrint=true requests the details needed for printing (and implies history=true).
    /// </summary>
    public static async Task<DeliverectOrderDetailsResultDto?> GetDeliverectOrderDetailsAsync(
        this JasmineLocalApiClient client,
        long masterId,
        bool history = false,
        CancellationToken cancellationToken = default,
        bool forPrint = false)
    {
        // forPrint takes precedence over history. forPrint=true sends ?history=true&forPrint=true
        // whatever history is. history=true alone sends ?history=true, and with both false no
        // query is added.
        var suffix = forPrint ? "?history=true&forPrint=true" : history ? "?history=true" : "";
        using var req = client.CreateRequest(HttpMethod.Get, $"DeliverectOrders/{masterId}/details{suffix}");
        // The cancellation token covers both the send and the body read below. Failures are not
        // caught here and propagate to the caller.
        using var resp = await client.HttpClient.SendAsync(req, cancellationToken);
        resp.EnsureSuccessStatusCode();
        // A body of JSON null returns null, so callers must handle a missing result as well as
        // exceptions.
        return await resp.Content.ReadFromJsonAsync<DeliverectOrderDetailsResultDto>(JasmineLocalApiClient.DefaultJsonOptions, cancellationToken);
    }

    public static async Task<OrderHistoryResult> GetOrderHistoryAsync(
        this JasmineLocalApiClient client,
        OrderHistoryQuery filter,
        CancellationToken cancellationToken = default)
    {
        // Every value is formatted with the invariant culture, so digits and date separators do
        // not follow the machine's locale. Dates go out as yyyy-MM-dd with no time part. Unset
        // optional filters become null entries, which are dropped below.
        var query = new Dictionary<string, string?>
        {
            ["dateMode"] = filter.DateMode,
            ["from"] = filter.From?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["to"] = filter.To?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["referenceType"] = filter.ReferenceType,
            ["reference"] = filter.Reference,
            ["platform"] = filter.Platform?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["outcome"] = filter.Outcome,
            ["fulfillment"] = filter.Fulfillment?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["settlement"] = filter.Settlement,
            ["page"] = filter.Page.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        // Entries whose value is null, empty or whitespace are left out, and each kept value is
        // percent-escaped. Example: Reference "A&B", Platform 3 and Page 1, with everything else
        // unset, give reference=A%26B, platform=3 and page=1 joined by '&'.
        var queryString = string.Join("&", query
            .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value!)}"));

        // The path always carries a '?', even when every parameter was filtered out.
        using var request = client.CreateRequest(HttpMethod.Get, $"DeliverectOrders/history?{queryString}");
        using var response = await client.HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderHistoryResult>(
            JasmineLocalApiClient.DefaultJsonOptions,
            cancellationToken);
    }

    // ------- EPOS order actions -------

    /// <summary>Shared request builder — appends operatorName query param when provided.</summary>
    private static HttpRequestMessage CreateOrderActionRequest(
        JasmineLocalApiClient client, string path, string? operatorName)
    {
        // A null, empty or whitespace operatorName adds nothing, so the path is sent unchanged.
        if (!string.IsNullOrWhiteSpace(operatorName))
        {
            // The separator depends on whether the path already has a query. For example,
            // DeliverectOrders/9/accept?companyId=7 with operatorName " Bar 1 " becomes
            // DeliverectOrders/9/accept?companyId=7&operatorName=Bar%201 after trimming and
            // escaping.
            var sep = path.Contains('?') ? "&" : "?";
            path += $"{sep}operatorName={Uri.EscapeDataString(operatorName.Trim())}";
        }
        // Every order action built here is a POST with no content. AssignDriverAsync attaches its
        // own JSON body after calling this.
        return client.CreateRequest(HttpMethod.Post, path);
    }

    /// <summary>
    /// Sends an order-action POST and normalises the response shape.
    ///
    /// The EPOS Local API returns one of two body shapes on 200:
    ///   { "success": true,  "message": "..." }
    ///   { "success": false, "message": "..." }  ← business rejection, HTTP 200
    /// Both the HTTP status and the body flag are checked so that neither
    /// silent network failures nor business-rule rejections are missed.
    /// </summary>
    private static async Task<(bool ok, string? message, string? code)> SendOrderActionWithCodeAsync(
        JasmineLocalApiClient client, string path, string? operatorName, string successMessage,
        bool readErrorCode = false)
    {
        // Every failure, including a thrown exception, is folded into the returned tuple. The code
        // element is set only on the 409 path below and is null everywhere else.
        try
        {
            using var request = CreateOrderActionRequest(client, path, operatorName);
            using var response = await client.HttpClient.SendAsync(request);
            // The body is read before the status check because both the error branch and the
            // success branch inspect it.
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // 409 Conflict may carry a machine-readable `code` field (e.g. CompanyRequired).
                string? errorCode = null;
                // The code field is looked for only when three things hold: the caller asked
                // through readErrorCode, the status is exactly 409 and the body has text. Any
                // other non-2xx status returns a null code.
                if (readErrorCode && response.StatusCode == System.Net.HttpStatusCode.Conflict &&
                    !string.IsNullOrWhiteSpace(body))
                {
                    // A 409 body that is not valid JSON throws JsonException here. The result then
                    // becomes the generic invalid-response message from the catch below, not the
                    // extracted error text.
                    using var doc = JsonDocument.Parse(body);
                    // Only a string code on a JSON object counts. A numeric, null or missing code
                    // leaves errorCode null.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("code", out var codeProp) &&
                        codeProp.ValueKind == JsonValueKind.String)
                        errorCode = codeProp.GetString();
                }
                // The user-facing message comes from ExtractErrorMessage, using the body and the
                // numeric status. It is computed separately from the error code.
                return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)response.StatusCode), errorCode);
            }

            // Parse the JSON body to check success flag + optional message
            using var doc2 = JsonDocument.Parse(body);
            // An empty or non-JSON 2xx body has already thrown JsonException in the parse above,
            // which leads to the invalid-response message in the catch.
            var root = doc2.RootElement;

            // Guard: the body must be an object with a boolean success flag
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("success", out var successProp))
                return (false, "The Local API did not return an order action result.", null);

            // A success property that is a string such as "true", a number or null is treated like
            // a missing one and gives the same not-an-action-result failure.
            if (successProp.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return (false, "The Local API did not return an order action result.", null);

            // The server message is kept only when it is a JSON string. Any other kind becomes
            // null, so the fallback messages apply.
            var serverMsg = root.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : null;

            // On success, a blank server message is replaced by the caller's successMessage. For
            // example, {"success":true} from accept yields (true, "Order accepted.", null).
            if (successProp.GetBoolean())
                return (true, string.IsNullOrWhiteSpace(serverMsg) ? successMessage : serverMsg, null);

            // success=false inside an HTTP 200
            if (!string.IsNullOrWhiteSpace(serverMsg))
                return (false, serverMsg, null);

            // This is reached only for success=false with a missing or blank message. A rejection
            // that carries text has already returned that text above.
            return (false, "The Local API reported that the order action failed.", null);
        }
        catch (JsonException)
        {
            // This catches parse failures of both a 2xx body and a 409 body. Any error code is
            // lost in either case.
            return (false, "The Local API returned an invalid order action response.", null);
        }
        catch (Exception ex)
        {
            // Transport failures, such as HttpRequestException or a cancelled or timed-out
            // request, surface only as their exception message.
            return (false, ex.Message, null);
        }
    }

    /// <summary>Sends an order-action POST and returns (ok, message).</summary>
    private static async Task<(bool, string)> SendOrderActionAsync(
        JasmineLocalApiClient client, string path, string? operatorName, string successMessage)
    {
        // readErrorCode stays false, so no 409 body is parsed on this path, and the always-null
        // code is discarded.
        var (ok, message, _) = await SendOrderActionWithCodeAsync(client, path, operatorName, successMessage);
        // The null-forgiving operator only changes the static type. The message is passed through
        // exactly as returned.
        return (ok, message!);
    }

    /// <summary>
    /// This plain accept cannot tell the caller that a delivery company was required. That case
    /// shows only as ok=false with the server's error text.
    /// </summary>
    public static Task<(bool, string)> AcceptDeliverectOrderAsync(
        this JasmineLocalApiClient client, long masterId, string? operatorName = null)
        => SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/accept", operatorName, "Order accepted.");

    /// <summary>
    /// Accepts an order, optionally for a given delivery company. The third tuple value
    /// reports whether the API answered 409 Conflict with code "CompanyRequired".
    /// </summary>
    public static async Task<(bool ok, string message, bool companyRequired)> AcceptDeliverectOrderWithCompanyAsync(
        this JasmineLocalApiClient client, long masterId, string? operatorName = null, long? companyId = null)
    {
        // companyId becomes the first query parameter, so operatorName, when given, is appended
        // after it with '&'. Example: masterId 42 and companyId 7 give
        // DeliverectOrders/42/accept?companyId=7.
        var path = $"DeliverectOrders/{masterId}/accept";
        if (companyId.HasValue) path += $"?companyId={companyId.Value}";
        // Only this action switches readErrorCode on, so it is the one that can report a 409 code.
        var (ok, message, code) = await SendOrderActionWithCodeAsync(client, path, operatorName, "Order accepted.", readErrorCode: true);
        // companyRequired is true only when the API answered 409 with a string code exactly equal
        // to "CompanyRequired", compared case-sensitively. In that case ok is false.
        return (ok, message!, code == "CompanyRequired");
    }

    public static Task<(bool, string)> RejectDeliverectOrderAsync(
        this JasmineLocalApiClient client, long masterId, string reason, string? operatorName = null)
    {
        // A null reason is replaced by "Rejected by operator" before escaping, so the reason
        // parameter is always present. A blank but non-null reason is sent as given, escaped.
        var encoded = Uri.EscapeDataString(reason ?? "Rejected by operator");
        return SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/reject?reason={encoded}", operatorName, "Order rejected successfully.");
    }

    /// <summary>
    /// Sends a Deliverect order to the kitchen.
    /// Defaults to print=true; pass print=false to send without printing.
    /// </summary>
    public static Task<(bool, string)> SendDeliverectOrderToKitchenAsync(
        this JasmineLocalApiClient client, long masterId, bool print = true, string? operatorName = null)
        => SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/send-to-kitchen?print={print.ToString().ToLowerInvariant()}",
            operatorName, "Order sent to kitchen.");

    /// <summary>
    /// minutes goes unchanged into both the query and the fallback success text. For 15 the message
    /// reads "Preparation time updated (+15m)." unless the server returns its own message.
    /// </summary>
    public static Task<(bool, string)> SetDeliverectPrepTimeAsync(
        this JasmineLocalApiClient client, long masterId, int minutes, string? operatorName = null)
        => SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/prep-time?minutes={minutes}",
            operatorName, $"Preparation time updated (+{minutes}m).");

    /// <summary>
    /// Uses the shared action path, so a 200 reply with success=false still returns ok=false.
    /// </summary>
    public static Task<(bool, string)> MarkDeliverectOrderReadyAsync(
        this JasmineLocalApiClient client, long masterId, string? operatorName = null)
        => SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/ready", operatorName, "Order marked ready for pickup.");

    /// <summary>Finalizes an order through the Local API.</summary>
    public static Task<(bool, string)> FinalizeDeliverectOrderAsync(
        this JasmineLocalApiClient client, long masterId, string? operatorName = null)
        => SendOrderActionAsync(client, $"DeliverectOrders/{masterId}/finalize",
            operatorName, "Order finalized successfully.");

    /// <summary>
    /// A non-2xx status, a transport error and an unreadable body all collapse to null. A null
    /// result therefore does not say which of these happened.
    /// </summary>
    public static async Task<DeliverectDiagnosticsDto?> GetDeliverectDiagnosticsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectCommunications/diagnostics");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<DeliverectDiagnosticsDto>(JasmineLocalApiClient.DefaultJsonOptions);
        }
        catch { return null; }
    }

    public static async Task<DeliverectOpeningHoursResponseDto?> GetDeliverectOpeningHoursAsync(this JasmineLocalApiClient client, string? locationId = null)
    {
        try
        {
            // Without a locationId the unfiltered endpoint is called. A given id is escaped into
            // the locationId query parameter.
            var path = string.IsNullOrWhiteSpace(locationId) ? "DeliverectCommunications/opening-hours" : $"DeliverectCommunications/opening-hours?locationId={Uri.EscapeDataString(locationId)}";
            using var req = client.CreateRequest(HttpMethod.Get, path);
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<DeliverectOpeningHoursResponseDto>(JasmineLocalApiClient.DefaultJsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// The request object is posted as JSON with DefaultJsonOptions. On 2xx the reply body is not
    /// parsed, so a fixed success message is returned whatever the server wrote.
    /// </summary>
    public static async Task<(bool ok, string message)> UpdateDeliverectOpeningHoursAsync(
        this JasmineLocalApiClient client, DeliverectUpdateOpeningHoursRequest request)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/opening-hours");
            req.Content = JsonContent.Create(request, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            // The body is read unconditionally but is only used to build the error message when
            // the status is not successful.
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return (true, "Opening hours updated successfully.");
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Any failure returns an empty list, which the caller cannot tell apart from a location that
    /// has no holidays.
    /// </summary>
    public static async Task<List<DeliverectHolidayDto>> GetDeliverectHolidaysAsync(this JasmineLocalApiClient client, string? locationId = null)
    {
        try
        {
            // The locationId handling matches the opening-hours read: it is omitted when blank and
            // escaped otherwise.
            var path = string.IsNullOrWhiteSpace(locationId) ? "DeliverectCommunications/holidays" : $"DeliverectCommunications/holidays?locationId={Uri.EscapeDataString(locationId)}";
            using var req = client.CreateRequest(HttpMethod.Get, path);
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<DeliverectHolidayDto>();
            return await resp.Content.ReadFromJsonAsync<List<DeliverectHolidayDto>>(JasmineLocalApiClient.DefaultJsonOptions) ?? new List<DeliverectHolidayDto>();
        }
        catch { return new List<DeliverectHolidayDto>(); }
    }

    /// <summary>
    /// This follows the same pattern as the opening-hours update. A 2xx status alone means success,
    /// and other statuses go through ExtractErrorMessage.
    /// </summary>
    public static async Task<(bool ok, string message)> UpdateDeliverectHolidaysAsync(
        this JasmineLocalApiClient client, DeliverectUpdateHolidaysRequest request)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/holidays");
            req.Content = JsonContent.Create(request, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return (true, "Holidays updated successfully.");
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// The endpoint wraps the list in an envelope whose Items are returned. A null envelope, null
    /// Items, a non-2xx status or an exception all give an empty list.
    /// </summary>
    public static async Task<List<DeliverectSnoozedProductDto>> GetDeliverectSnoozedItemsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectCommunications/items/snoozed");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<DeliverectSnoozedProductDto>();
            var listResp = await resp.Content.ReadFromJsonAsync<DeliverectSnoozedListResponse>(JasmineLocalApiClient.DefaultJsonOptions);
            return listResp?.Items ?? new List<DeliverectSnoozedProductDto>();
        }
        catch { return new List<DeliverectSnoozedProductDto>(); }
    }

    public static async Task<(bool ok, string message)> SnoozeDeliverectItemAsync(
        this JasmineLocalApiClient client, string plu, int snoozeMinutes = 60, DateTime? snoozeEnd = null)
    {
        try
        {
            // Snoozing marks the PLU unavailable for snoozeMinutes, which defaults to 60, and
            // passes snoozeEnd alongside. Neither value is checked here, so how the two combine is
            // left to the server.
            var reqBody = new DeliverectItemSnoozeRequest
            {
                Plu = plu,
                IsAvailable = false,
                SnoozeMinutes = snoozeMinutes,
                SnoozeEnd = snoozeEnd
            };
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/items/snooze");
            req.Content = JsonContent.Create(reqBody, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // On 2xx the reply is parsed for its own Success and Message. A JSON null body
                // counts as success with the fixed message. An empty or invalid body throws
                // JsonException and comes back as ok=false with the exception message, even though
                // the status was 2xx.
                var snoozeResp = JsonSerializer.Deserialize<DeliverectItemSnoozeResponse>(body, JasmineLocalApiClient.DefaultJsonOptions);
                return (snoozeResp?.Success ?? true, snoozeResp?.Message ?? "Item snoozed successfully.");
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<(bool ok, string message)> UnSnoozeDeliverectItemAsync(
        this JasmineLocalApiClient client, string plu)
    {
        try
        {
            // A PLU is restored by sending IsAvailable=true with no snooze duration or end.
            var reqBody = new DeliverectItemSnoozeRequest
            {
                Plu = plu,
                IsAvailable = true
            };
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/items/unsnooze");
            req.Content = JsonContent.Create(reqBody, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // Reply handling matches snoozing: the body's Success overrides the 2xx status,
                // and a JSON null reply is taken as success.
                var unsnoozeResp = JsonSerializer.Deserialize<DeliverectItemSnoozeResponse>(body, JasmineLocalApiClient.DefaultJsonOptions);
                return (unsnoozeResp?.Success ?? true, unsnoozeResp?.Message ?? "Item restored to stock successfully.");
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<(bool ok, string message)> UpdateDeliverectStoreStatusAsync(
        this JasmineLocalApiClient client, DeliverectStoreStatusRequest request)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/store-status");
            req.Content = JsonContent.Create(request, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // Store status follows the snooze pattern. A 2xx reply is checked for a Success
                // flag in the body, and a JSON null reply is assumed successful.
                var statusResp = JsonSerializer.Deserialize<DeliverectStoreStatusResponse>(body, JasmineLocalApiClient.DefaultJsonOptions);
                return (statusResp?.Success ?? true, statusResp?.Message ?? "Store status updated successfully.");
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Asks the Local API to discover and link Deliverect channels.
    /// Returns the API's message and the number of channels linked.
    /// </summary>
    public static async Task<(bool ok, string message, int linked)> DiscoverDeliverectChannelLinksAsync(
        this JasmineLocalApiClient client)
    {
        try
        {
            // The POST carries no content; only the endpoint path selects the operation.
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectSettings/discover-channel-links");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                // The server answers the count as "upserted"; a missing one reads as 0. A
                // non-numeric count makes GetInt32 throw, and the whole call is reported as failed
                // even though the server answered 2xx.
                var count = doc.RootElement.TryGetProperty("upserted", out var c) ? c.GetInt32() : 0;
                // A missing message becomes an empty string, and so does a JSON null one. A
                // non-string message makes GetString throw, which turns the call into ok=false.
                var message = doc.RootElement.TryGetProperty("message", out var m)
                    ? m.GetString() ?? ""
                    : "";
                // ok is true for any 2xx reply that parses, so a count of zero linked channels
                // still counts as success.
                return (true, message, count);
            }
            // The linked count is 0 on every failure path, including the catch below.
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), 0);
        }
        catch (Exception ex) { return (false, ex.Message, 0); }
    }

    /// <summary>
    /// environment and accountId are empty strings whenever they are missing or the call fails, so
    /// callers can show them without null checks.
    /// </summary>
    public static async Task<(bool ok, string message, string environment, string accountId)>
        TestDeliverectConnectionAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectSettings/test-connection");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeliverectTestConnectionResponse>(
                    body, JasmineLocalApiClient.DefaultJsonOptions);

                // A null reply, or a reply whose Success is null, fails here. The pattern also
                // binds the flag to success for use below.
                if (result?.Success is not bool success)
                    return (false, "Local API returned a connection test response without a success flag.", "", "");

                var message = result.Message ?? string.Empty;
                // A blank message is replaced only when success is false. A failed test therefore
                // always carries text, while a successful one may return an empty message.
                if (!success && string.IsNullOrWhiteSpace(message))
                    message = "Local API reported a failed connection test without details.";

                return (success, message,
                        result.Environment ?? "",
                        result.Account_ID ?? "");
            }
            // Non-success status — pass through the API's error message.
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), "", "");
        }
        catch (Exception ex) { return (false, ex.Message, "", ""); }
    }

    public static async Task<List<DeliverectOperationEventDto>> GetDeliverectOperationsRecentAsync(
        this JasmineLocalApiClient client,
        int limit = 50,
        string? webhookType = null,
        string? status = null,
        string? search = null)
    {
        try
        {
            // limit is clamped to the range 1 to 200 before it is sent, so 0 becomes 1 and 500
            // becomes 200. It is always the first parameter, and the optional filters are escaped
            // and added only when non-blank.
            var queryParams = new List<string> { $"limit={Math.Clamp(limit, 1, 200)}" };
            if (!string.IsNullOrWhiteSpace(webhookType))
                queryParams.Add($"webhookType={Uri.EscapeDataString(webhookType)}");
            if (!string.IsNullOrWhiteSpace(status))
                queryParams.Add($"status={Uri.EscapeDataString(status)}");
            if (!string.IsNullOrWhiteSpace(search))
                queryParams.Add($"search={Uri.EscapeDataString(search)}");

            // Example: limit 50 and status "failed" give
            // DeliverectCommunications/operations/recent?limit=50&status=failed.
            var requestUri = $"DeliverectCommunications/operations/recent?{string.Join("&", queryParams)}";

            using var req = client.CreateRequest(HttpMethod.Get, requestUri);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                var envelope = JsonSerializer.Deserialize<DeliverectOperationsListResponse>(
                    body, JasmineLocalApiClient.DefaultJsonOptions);
                // The list comes from the envelope's Operations. A null envelope or list gives an
                // empty list, as does any non-2xx status below.
                return envelope?.Operations ?? new List<DeliverectOperationEventDto>();
            }

            return new List<DeliverectOperationEventDto>();
        }
        catch (Exception ex)
        {
            // Unlike the other helpers, this one logs the exception text through DebugHelper
            // before returning the empty list.
            Jasmine.Outlet.Core.Helpers.DebugHelper.Print(
                "GetDeliverectOperationsRecentAsync error: " + ex.Message);
            return new List<DeliverectOperationEventDto>();
        }
    }

    // Clears Deliverect communication logs.
    // Pass olderThanDays = null (default) to wipe every row;
    // pass a value to purge only entries older than that many days.
    public static async Task<(bool ok, string message)> ClearDeliverectOperationsTrackerAsync(
        this JasmineLocalApiClient client, int? olderThanDays = null)
    {
        try
        {
            var url = "DeliverectCommunications/operations";
            // olderThanDays is sent as given, without range checks. For 30 the URL is
            // DeliverectCommunications/operations?olderThanDays=30.
            if (olderThanDays.HasValue) url += $"?olderThanDays={olderThanDays.Value}";

            using var req = client.CreateRequest(HttpMethod.Delete, url);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                // A reply without a message property reports "Purged", and a JSON null message
                // gives an empty string. A non-string message, or an empty or non-JSON 2xx body,
                // throws and is reported as ok=false.
                var message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "Purged";
                return (true, message);
            }

            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Asks the Local API to sync the Deliverect menu, optionally for a single menu
    /// and with or without promotions.
    /// </summary>
    public static async Task<DeliverectMenuSyncResultDto> SyncDeliverectMenuAsync(
        this JasmineLocalApiClient client, long? menuId = null, bool syncPromo = true)
    {
        try
        {
            // The body is an anonymous object holding menuId and syncPromo. It is serialized with
            // DefaultJsonOptions like the other request bodies.
            var reqBody = new { Menu_ID = menuId, SyncPromotionalPrices = syncPromo };
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectMenu/sync-menu");
            req.Content = JsonContent.Create(reqBody, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeliverectMenuSyncResultDto>(body, JasmineLocalApiClient.DefaultJsonOptions);
                // A 2xx body of JSON null yields a synthetic success result. Otherwise the
                // server's DTO is returned as parsed, including its own Success value.
                return result ?? new DeliverectMenuSyncResultDto { Success = true, Message = "Menu synced." };
            }
            // Failures are reported inside the DTO rather than as null, so callers always receive
            // an object with Success and Message set.
            return new DeliverectMenuSyncResultDto { Success = false, Message = JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode) };
        }
        catch (Exception ex) { return new DeliverectMenuSyncResultDto { Success = false, Message = ex.Message }; }
    }

    /// <summary>Asks the Local API to push the outlet's floors to Deliverect.</summary>
    public static async Task<DeliverectFloorsSyncResultDto> SyncDeliverectFloorsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/sync-floors");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeliverectFloorsSyncResultDto>(body, JasmineLocalApiClient.DefaultJsonOptions);
                // This follows the same pattern as the menu sync: a JSON null 2xx body becomes a
                // synthetic success, and failures are carried in the DTO.
                return result ?? new DeliverectFloorsSyncResultDto { Success = true, Message = "Floors synced." };
            }
            return new DeliverectFloorsSyncResultDto { Success = false, Message = JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode) };
        }
        catch (Exception ex) { return new DeliverectFloorsSyncResultDto { Success = false, Message = ex.Message }; }
    }

    /// <summary>Asks the Local API to push the outlet's tables to Deliverect.</summary>
    public static async Task<DeliverectTablesSyncResultDto> SyncDeliverectTablesAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/sync-tables");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<DeliverectTablesSyncResultDto>(body, JasmineLocalApiClient.DefaultJsonOptions);
                // Tables follow the floors pattern exactly. Only the endpoint and the fallback
                // text differ.
                return result ?? new DeliverectTablesSyncResultDto { Success = true, Message = "Tables synced." };
            }
            return new DeliverectTablesSyncResultDto { Success = false, Message = JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode) };
        }
        catch (Exception ex) { return new DeliverectTablesSyncResultDto { Success = false, Message = ex.Message }; }
    }

    public static async Task<(bool ok, string message, DeliverectEnsureSchemaResult? result)> EnsureDeliverectSchemaAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectSettings/ensure-schema");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var ensureResp = JsonSerializer.Deserialize<DeliverectEnsureSchemaResult>(body, JasmineLocalApiClient.DefaultJsonOptions);
                // ok is true for any 2xx reply. The parsed result may still be null, in which case
                // the fixed message is used and null is returned as the result.
                return (true, ensureResp?.Message ?? "Schema verified successfully.", ensureResp);
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), null);
        }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    public static async Task<(bool ok, string message, DeliverectSettingsModel? settings)> GetDeliverectSettingsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectSettings");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // settings can be null even with ok=true when the body is JSON null.
                var settings = JsonSerializer.Deserialize<DeliverectSettingsModel>(body, JasmineLocalApiClient.DefaultJsonOptions);
                return (true, "Settings loaded successfully.", settings);
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), null);
        }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    public static async Task<(bool ok, string message, DeliverectSettingsModel? settings)> UpdateDeliverectSettingsAsync(
        this JasmineLocalApiClient client, DeliverectSettingsUpdateModel updateModel)
    {
        try
        {
            // This is sent as PUT. The reply is read back as the full settings model, so callers
            // receive the values the server returns rather than their own update model.
            using var req = client.CreateRequest(HttpMethod.Put, "DeliverectSettings");
            req.Content = JsonContent.Create(updateModel, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var settings = JsonSerializer.Deserialize<DeliverectSettingsModel>(body, JasmineLocalApiClient.DefaultJsonOptions);
                return (true, "Settings updated successfully.", settings);
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), null);
        }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    public static async Task<List<DeliverectChannelModel>> GetDeliverectChannelsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectSettings/channels");
            using var resp = await client.HttpClient.SendAsync(req);
            // A non-2xx status, a null body or an exception all give an empty channel list.
            if (!resp.IsSuccessStatusCode) return new List<DeliverectChannelModel>();
            return await resp.Content.ReadFromJsonAsync<List<DeliverectChannelModel>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<DeliverectChannelModel>();
        }
        catch { return new List<DeliverectChannelModel>(); }
    }

    public static async Task<List<DeliverectOutletChannelLinkModel>> GetDeliverectOutletChannelLinksAsync(this JasmineLocalApiClient client)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectSettings/outlet-channel-links");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<DeliverectOutletChannelLinkModel>();
            return await resp.Content.ReadFromJsonAsync<List<DeliverectOutletChannelLinkModel>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<DeliverectOutletChannelLinkModel>();
        }
        catch { return new List<DeliverectOutletChannelLinkModel>(); }
    }

    public static async Task<(bool ok, string message)> UpsertDeliverectOutletChannelLinkAsync(
        this JasmineLocalApiClient client, DeliverectOutletChannelLinkUpsertModel upsertModel)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectSettings/outlet-channel-links");
            req.Content = JsonContent.Create(upsertModel, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // Only the HTTP status decides the outcome. The reply body is used only to build the
            // error message.
            return resp.IsSuccessStatusCode
                ? (true, "Channel link saved successfully.")
                : (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<(bool ok, string message)> DeleteDeliverectOutletChannelLinkAsync(
        this JasmineLocalApiClient client, string channelLinkId)
    {
        try
        {
            // The channel link id is escaped into the path segment, so an id containing '/' or
            // spaces stays a single segment.
            using var req = client.CreateRequest(HttpMethod.Delete,
                $"DeliverectSettings/outlet-channel-links/{Uri.EscapeDataString(channelLinkId)}");
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode
                ? (true, "Channel link deleted successfully.")
                : (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<List<RestaurantFeeModel>> GetRestaurantFeesAsync(
        this JasmineLocalApiClient client,
        long? customerId = null,
        long? restaurantId = null,
        bool activeOnly = true)
    {
        try
        {
            // activeOnly is always sent, lower-cased to true or false, and the ids are added only
            // when given. Example: customerId 3, restaurantId null and activeOnly true give
            // activeOnly=true&Customer_ID=3.
            var queryParams = new List<string> { $"activeOnly={activeOnly.ToString().ToLowerInvariant()}" };
            if (customerId.HasValue) queryParams.Add($"Customer_ID={customerId.Value}");
            if (restaurantId.HasValue) queryParams.Add($"Restaurant_ID={restaurantId.Value}");

            using var req = client.CreateRequest(HttpMethod.Get,
                $"ExtraFees/GetRestaurantFees?{string.Join("&", queryParams)}");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<RestaurantFeeModel>();
            return await resp.Content.ReadFromJsonAsync<List<RestaurantFeeModel>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<RestaurantFeeModel>();
        }
        catch { return new List<RestaurantFeeModel>(); }
    }

    public static async Task<List<DeliverectFeeMappingModel>> GetDeliverectFeesMappingAsync(this JasmineLocalApiClient client)
    {
        try
        {
            // The fee-mapping read swallows every failure into an empty list, like the other list
            // reads.
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectSettings/fees-mapping");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<DeliverectFeeMappingModel>();
            return await resp.Content.ReadFromJsonAsync<List<DeliverectFeeMappingModel>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<DeliverectFeeMappingModel>();
        }
        catch { return new List<DeliverectFeeMappingModel>(); }
    }

    public static async Task<(bool ok, string message)> UpsertDeliverectFeeMappingAsync(
        this JasmineLocalApiClient client, DeliverectFeeMappingUpsertModel upsertModel)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectSettings/fees-mapping");
            req.Content = JsonContent.Create(upsertModel, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // The save is judged by HTTP status alone, and the fixed success text is returned on
            // 2xx.
            return resp.IsSuccessStatusCode
                ? (true, "Deliverect fee mapping saved successfully.")
                : (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<(bool ok, string message)> AssignDriverAsync(
        this JasmineLocalApiClient client, long masterId, string driverName, long? driverId = null, string? operatorName = null)
    {
        try
        {
            // The request is built through the order-action helper, so operatorName goes into the
            // query. The reply, however, is judged by HTTP status alone, not by the body success
            // flag the other order actions check.
            using var req = CreateOrderActionRequest(client, $"DeliverectOrders/{masterId}/assign-driver", operatorName);
            // The driver name and the optional driver id travel in the JSON body, not in the
            // query.
            req.Content = JsonContent.Create(new AssignDriverRequestDto { DriverName = driverName, DriverId = driverId }, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode
                ? (true, "Driver assigned successfully.")
                : (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<List<SettlementAccountDto>> GetCashboxAccountsAsync(this JasmineLocalApiClient client)
    {
        try
        {
            // Cashbox accounts are returned as SettlementAccountDto, the same shape used for
            // settlement accounts and credit customers.
            using var req = client.CreateRequest(HttpMethod.Get, "DeliverectOrders/cashboxes");
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<SettlementAccountDto>();
            return await resp.Content.ReadFromJsonAsync<List<SettlementAccountDto>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<SettlementAccountDto>();
        }
        catch { return new List<SettlementAccountDto>(); }
    }

    public static async Task<List<SettlementAccountDto>> GetSettlementAccountsAsync(
        this JasmineLocalApiClient client, string method, long? cashboxAccountId = null)
    {
        try
        {
            // A null method falls back to "Card". cashboxAccountId is added only when it is
            // greater than 0, so 0 or a negative id means no cashbox filter. Example: "Cash" with
            // 5 gives settlement-accounts?method=Cash&cashboxAccountId=5.
            var methodQuery = Uri.EscapeDataString(method ?? "Card");
            var requestUri = $"DeliverectOrders/settlement-accounts?method={methodQuery}";
            if (cashboxAccountId.HasValue && cashboxAccountId.Value > 0)
                requestUri += $"&cashboxAccountId={cashboxAccountId.Value}";

            using var req = client.CreateRequest(HttpMethod.Get, requestUri);
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<SettlementAccountDto>();
            return await resp.Content.ReadFromJsonAsync<List<SettlementAccountDto>>(JasmineLocalApiClient.DefaultJsonOptions)
                   ?? new List<SettlementAccountDto>();
        }
        catch { return new List<SettlementAccountDto>(); }
    }

    public static async Task<List<DeliveryCompanyDto>> GetDeliveryCompaniesAsync(
        this JasmineLocalApiClient client)
    {
        try
        {
            using var req  = client.CreateRequest(HttpMethod.Get, "DeliverectOrders/delivery-companies");
            using var resp = await client.HttpClient.SendAsync(req);
            // A non-2xx status or any exception falls through to the empty list returned after the
            // try block.
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<DeliveryCompanyDto>>(
                    body, JasmineLocalApiClient.DefaultJsonOptions) ?? new();
            }
        }
        catch { }
        return new List<DeliveryCompanyDto>();
    }

    /// <summary>
    /// Saves a tip for an order through the Local API. Returns the parsed
    /// response, or null and an error message when the call fails.
    /// </summary>
    public static async Task<(RegisterOrderTipResponseDto? result, string error)> RegisterOrderTipAsync(
        this JasmineLocalApiClient client, long masterId, decimal orderTips)
    {
        try
        {
            // The tip is sent as PUT, with a body holding the single orderTips value. Property
            // casing follows DefaultJsonOptions.
            using var req = client.CreateRequest(HttpMethod.Put, $"DeliverectOrders/{masterId}/tip");
            req.Content = JsonContent.Create(new { orderTips }, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (null, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode));

            var parsed = JsonSerializer.Deserialize<RegisterOrderTipResponseDto>(
                body, JasmineLocalApiClient.DefaultJsonOptions);
            // On success, error is string.Empty and result is non-null. A 2xx body of JSON null is
            // treated as a failure with its own message.
            return parsed is null ? (null, "The saved tip could not be read.") : (parsed, string.Empty);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    public static async Task<(bool ok, string message, CloseOrderResponseDto? result)> CloseOrderAsync(
        this JasmineLocalApiClient client, long masterId, CloseOrderRequestDto request)
    {
        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, $"DeliverectOrders/{masterId}/close-order");
            req.Content = JsonContent.Create(request, options: JasmineLocalApiClient.DefaultJsonOptions);
            using var resp = await client.HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var result = JsonSerializer.Deserialize<CloseOrderResponseDto>(body, JasmineLocalApiClient.DefaultJsonOptions);
                // ok follows the HTTP status. The returned DTO may be null, in which case the
                // fixed message is used.
                return (true, result?.Message ?? "Order closed successfully.", result);
            }
            return (false, JasmineLocalApiClient.ExtractErrorMessage(body, (int)resp.StatusCode), null);
        }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    public static async Task<List<SettlementAccountDto>> GetCreditCustomersAsync(
        this JasmineLocalApiClient client,
        long? restaurantId = null)
    {
        try
        {
            var url = "JRMSCloudServicesHub/GetCreditCustomers";
            // Restaurant_ID is added only for ids greater than 0. Otherwise the hub is queried
            // without a restaurant filter.
            if (restaurantId.HasValue && restaurantId.Value > 0)
                url += $"?Restaurant_ID={restaurantId.Value}";

            using var req = client.CreateRequest(HttpMethod.Get, url);
            using var resp = await client.HttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new();
            // The hub passes the cloud's credit-customer records through under the cloud's names.
            var records = await resp.Content.ReadFromJsonAsync<List<CreditCustomerRecord>>(JasmineLocalApiClient.DefaultJsonOptions);
            // Each record becomes a SettlementAccountDto. A null name gives an empty AccountName
            // while AccountNamePL keeps the null, and Balance is carried over as it is.
            return records?.Select(r => new SettlementAccountDto
            {
                AccountId = r.Account_ID, AccountName = r.CreditCustomer_Name ?? "", AccountNamePL = r.CreditCustomer_Name, Balance = r.Balance
            }).ToList() ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// This private record is read only by GetCreditCustomersAsync. Only the account id, name and
    /// balance are kept from each entry the hub returns.
    /// </summary>
    private sealed record CreditCustomerRecord(long Account_ID, string? CreditCustomer_Name, decimal? Balance);

    /// <summary>
    /// Reports the outlet's heartbeat status to the Local API.
    /// Status should be "online" or "offline"; it is sent trimmed and lower-cased.
    /// </summary>
    public static async Task<(bool ok, string message)> ReportOutletHeartbeatAsync(
        this JasmineLocalApiClient client,
        string status,
        CancellationToken cancellationToken = default)
    {
        // A blank status is refused before any request is made. Other values are sent without
        // being checked against online or offline.
        if (string.IsNullOrWhiteSpace(status))
            return (false, "Status is required ('online' or 'offline').");

        try
        {
            using var req = client.CreateRequest(HttpMethod.Post, "DeliverectCommunications/outlet/heartbeat");
            // This body is serialized without DefaultJsonOptions, unlike the other helpers, and
            // its anonymous property is already lower-case. Example: a status of " Online " is
            // sent as online.
            req.Content = JsonContent.Create(new { status = status.Trim().ToLowerInvariant() });
            using var resp = await client.HttpClient.SendAsync(req, cancellationToken);
            var body = await resp.Content.ReadAsStringAsync(cancellationToken);
            // The error text is the raw body prefixed with the status code, not passed through
            // ExtractErrorMessage. For a 500 it reads "HTTP 500: " followed by the body.
            if (!resp.IsSuccessStatusCode)
                return (false, $"HTTP {(int)resp.StatusCode}: {body}");
            // The confirmation echoes status as the caller passed it, before trimming and
            // lower-casing.
            return (true, $"Heartbeat '{status}' sent.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
