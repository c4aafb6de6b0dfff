/*
 * Wraps the Deliverect HTTP calls for a location: POS readiness, store status, item snoozing,
 * order preparation time and status callbacks, menu upload, opening hours, holidays and channel
 * lookups. Each public method resolves its inputs, usually a location ID taken from an override or
 * AppConfig, and serializes a JSON body. It then builds credentials with
 * DeliverectAuthHelper.BuildCredentials and sends through the private SendAsync, which hands a
 * request factory to DeliverectAuthHelper.Gateway. Public methods return tuples whose first item
 * is a string code such as "Success", "MissingLocation", "Error" or "Exception", whose second is a
 * readable message, and whose later items carry any data. The class keeps no state of its own:
 * configuration comes from AppConfig and token handling lives in the gateway.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Jasmine.Deliverect.Core.DTOs;
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.Helpers.Deliverect;

/// <summary>
/// Client for Deliverect API callbacks (store status, order prep time, product availability).
///
/// All requests are issued through <see cref="DeliverectAuthHelper.Gateway"/>, so they carry
/// the shared bearer token and inherit its cache + refresh-on-401 behaviour automatically.
///
/// Reference: Deliverect Merchants Web API On-Premise Integration Doc
/// </summary>
public static class DeliverectApiClient
{
    /// <summary>
    /// Builds the request inside a factory that receives the base URL from the gateway, so every
    /// path in this class is relative. Passing a factory rather than a ready message lets the
    /// gateway create a new HttpRequestMessage for another attempt, since one message instance
    /// cannot be sent twice. isTokenRejected lets a caller class a reply as a token rejection from
    /// its status and body; only the order-status callback passes one.
    /// </summary>
    private static Task<DeliverectGatewayResponse> SendAsync(
        DeliverectCredentials credentials,
        HttpMethod method,
        string relativePath,
        string? jsonBody = null,
        Func<HttpStatusCode, string, bool>? isTokenRejected = null,
        CancellationToken cancellationToken = default)
        => DeliverectAuthHelper.Gateway.SendAuthorizedAsync(credentials, baseUrl =>
        {
            // The URL is plain string concatenation, so each relativePath here starts with "/" and
            // any query string has already been escaped by the caller.
            var req = new HttpRequestMessage(method, baseUrl + relativePath);
            // GET calls pass no body, so their requests carry no content; PUT and POST bodies go
            // out as UTF-8 application/json.
            if (jsonBody != null)
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return req;
        }, isTokenRejected, cancellationToken);

    // ─── Actions ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Set POS readiness for a Deliverect Location (Deliverect Versioning 3.23+).
    /// status: "online" or "offline"
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, bool IsSuccess)> SetPosReadinessAsync(string status, string? locationIdOverride = null)
    {
        // Only a blank status is rejected here; any other text, not just "online" or "offline", is
        // passed on for Deliverect to judge.
        if (string.IsNullOrWhiteSpace(status))
            return ("InvalidParameters", "Status must be 'online' or 'offline'.", false);

        // A non-blank override wins over the configured location; most methods below resolve the
        // location by the same rule.
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.", false);

        // Only the wire value is normalized: " Offline " is sent as {"status":"offline"}, while
        // the log line and message below echo the status as it was passed in.
        var payloadObj = new { status = status.ToLowerInvariant().Trim() };
        string jsonBody = JsonSerializer.Serialize(payloadObj);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            // Readiness is a PUT on the location's POS readiness resource, unlike the POST used
            // for store status.
            var response = await SendAsync(credentials, HttpMethod.Put, $"/locations/{locationId}/readiness/pos", jsonBody);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect POS Readiness Error: {0}", response.ErrorMessage);
                // On failure the gateway's own ErrorCode and ErrorMessage are passed through
                // unchanged.
                return (response.ErrorCode!, response.ErrorMessage!, false);
            }

            DebugHelper.Print("Deliverect POS Readiness set to '{0}' for Location {1}.", status, locationId);
            return ("Success", $"POS readiness successfully set to '{status}'.", true);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect POS Readiness Exception: {0}", ex);
            // Exceptions raised inside the try become an "Exception" code, so the caller gets a
            // tuple rather than a throw.
            return ("Exception", $"Failed to send POS readiness to Deliverect: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Updates the store status of a Deliverect Location (stop/resume orders).
    /// POST https://api.staging.deliverect.com/updateStoreStatus/{locationId}
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage)> UpdateStoreStatusAsync(
        DeliverectStoreStatusRequest request,
        string? locationIdOverride = null)
    {
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.");

        // A missing IsActive is treated as true, so a request that omits it resumes orders rather
        // than stopping them.
        var payload = new DeliverectStoreStatusPayload
        {
            IsActive = request.IsActive ?? true
        };

        // A preparation delay is copied only while the store is active; with IsActive false the
        // supplied delay is dropped.
        if (request.PreparationTimeDelay.HasValue && payload.IsActive)
        {
            payload.PreparationTimeDelay = request.PreparationTimeDelay.Value;
        }
        
        // Null or empty ChannelLinks and a blank DisableAt are left unassigned on the payload
        // rather than set to empty values.
        if (request.ChannelLinks != null && request.ChannelLinks.Count > 0)
        {
            payload.ChannelLinks = request.ChannelLinks;
        }

        if (!string.IsNullOrWhiteSpace(request.DisableAt))
        {
            payload.DisableAt = request.DisableAt;
        }

        string jsonPayload = JsonSerializer.Serialize(payload);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            // An HTTP success only means the request was accepted; the reply body is then read
            // channel by channel to choose the final code.
            var response = await SendAsync(credentials, HttpMethod.Post, $"/updateStoreStatus/{locationId}", jsonPayload);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Store Status Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!);
            }

            string respBody = response.Body;
            DebugHelper.Print("Deliverect Store Status updated for Location {0}. Response: {1}", locationId, respBody);

            // Inspect channelLinks in the response to verify if any channel rejected or disabled the store
            if (!string.IsNullOrWhiteSpace(respBody))
            {
                try
                {
                    // Parsing is best-effort: invalid JSON, or a root that is not an object
                    // (TryGetProperty then throws), lands in the catch below and the result stays
                    // "Success".
                    using var doc = JsonDocument.Parse(respBody);
                    if (doc.RootElement.TryGetProperty("channelLinks", out var channelLinks) && channelLinks.ValueKind == JsonValueKind.Array)
                    {
                        var rejectedReasons = new List<string>();
                        int totalChannels = 0;
                        int rejectedCount = 0;

                        foreach (var link in channelLinks.EnumerateArray())
                        {
                            totalChannels++;
                            // A channel counts as stopped when "stopped" is JSON true or the
                            // string "true"; a missing property or any other value counts as not
                            // stopped.
                            bool stopped = link.TryGetProperty("stopped", out var stoppedProp) && 
                                           (stoppedProp.ValueKind == JsonValueKind.True || (stoppedProp.ValueKind == JsonValueKind.String && stoppedProp.GetString() == "true"));
                            string reason = link.TryGetProperty("reason", out var reasonProp) && reasonProp.ValueKind == JsonValueKind.String ? reasonProp.GetString()! : String.Empty;
                            // channel is rendered with ToString, so a numeric ID such as 7 becomes
                            // "7"; without the property the generic word "channel" is used.
                            string channelId = link.TryGetProperty("channel", out var chProp) ? chProp.ToString() : "channel";

                            // A non-blank reason marks the channel as rejected even when stopped
                            // is false, and the reason text is preferred over the generic
                            // "stopped" message.
                            if (stopped || !String.IsNullOrWhiteSpace(reason))
                            {
                                rejectedCount++;
                                string reasonDetail = !String.IsNullOrWhiteSpace(reason) ? reason : $"Channel {channelId} stopped";
                                rejectedReasons.Add(reasonDetail);
                            }
                        }

                        // Example: 3 links with 3 rejected gives ChannelRejected, and 3 links with
                        // 1 rejected gives SuccessWithWarnings. 0 rejected, or an empty array
                        // (totalChannels 0), falls through to Success.
                        if (totalChannels > 0 && rejectedCount == totalChannels)
                        {
                            string errorDetails = string.Join("; ", rejectedReasons);
                            DebugHelper.Print("Deliverect Store Status Rejected by all channels: {0}", errorDetails);
                            return ("ChannelRejected", errorDetails);
                        }
                        else if (rejectedCount > 0)
                        {
                            string warningDetails = "Updated with channel warnings: " + string.Join("; ", rejectedReasons);
                            DebugHelper.Print("Deliverect Store Status Partial: {0}", warningDetails);
                            return ("SuccessWithWarnings", warningDetails);
                        }
                    }
                }
                catch (Exception parseEx)
                {
                    // A parse problem is only logged; the HTTP call already succeeded, so the
                    // method still reports Success.
                    DebugHelper.Print("Warning parsing store status channelLinks: {0}", parseEx.Message);
                }
            }

            // Reached on an empty body, on a reply without a channelLinks array, or when no
            // channel was stopped or gave a reason.
            return ("Success", "Store status successfully updated in Deliverect.");
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Store Status Exception: {0}", ex);
            return ("Exception", $"Failed to update store status in Deliverect: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets item availability (Snooze/Un-snooze) via Deliverect POST /products/snoozeByPlus.
    /// isAvailable = true  → snooze end is set a few minutes in the past (un-snooze)
    /// isAvailable = false → snoozed until the given end / for the given minutes, or indefinitely
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage)> UpdateItemAvailabilityAsync(
        string plu,
        bool isAvailable,
        int? snoozeMinutes = null,
        DateTime? snoozeEnd = null,
        string? locationIdOverride = null)
    {
        // The PLU is checked before anything else; it is trimmed in the payload but logged and
        // reported as given.
        if (string.IsNullOrWhiteSpace(plu))
            return ("Error", "PLU is required for availability update.");

        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.");

        // Credentials are built before the try because the payload needs the account ID, so an
        // exception from BuildCredentials here is not caught by this method.
        var credentials = DeliverectAuthHelper.BuildCredentials();
        // snoozeByPlus takes a list of PLUs, but this method always sends exactly one, scoped to
        // the account and location.
        var payload = new DeliverectSnoozePayload
        {
            Account = credentials.AccountId,
            Location = locationId,
            Plus = new List<string> { plu.Trim() }
        };
        // No SnoozeStart is set for un-snooze; at 12:00:00 UTC the end becomes 11:55:00Z, so the
        // snooze has already run out.
        if (isAvailable)
        {
            // Un-snooze: expire the snooze a few minutes in the past.
            payload.SnoozeEnd = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        else
        {
            // An explicit snoozeEnd takes precedence over snoozeMinutes; ToUniversalTime treats a
            // Local or Unspecified DateTime as local time before converting it.
            if (snoozeEnd.HasValue)
            {
                // T and Z are copied literally around the UTC fields, so 12:00:00 UTC is written
                // with the ending T12:00:00Z.
                payload.SnoozeStart = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                payload.SnoozeEnd = snoozeEnd.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            else if (snoozeMinutes.HasValue && snoozeMinutes.Value > 0)
            {
                // Example: snoozeMinutes 30 at 12:00:00 UTC gives a start ending T12:00:00Z and an
                // end ending T12:30:00Z. With no snoozeEnd and minutes that are null, zero or
                // negative, both start and end stay unset.
                payload.SnoozeStart = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                payload.SnoozeEnd = DateTime.UtcNow.AddMinutes(snoozeMinutes.Value).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
        }

        try
        {
            string jsonBody = JsonSerializer.Serialize(payload);

            var response = await SendAsync(credentials, HttpMethod.Post, "/products/snoozeByPlus", jsonBody);

            if (!response.IsSuccess)
                return (response.AuthFailed ? "AuthFailed" : "Error", response.ErrorMessage!);

            string actionType = isAvailable ? "marked back in stock (un-snoozed)" : "marked out of stock (snoozed)";

            DebugHelper.Print("Deliverect Snooze: PLU {0} {1} for Location {2}", plu, actionType, locationId);
            return ("Success", $"Item {plu} successfully {actionType} on Deliverect.");
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Snooze Exception: {0}", ex);
            return ("Exception", $"Failed to update item availability in Deliverect: {ex.Message}");
        }
    }

    /// <summary>
    /// Retrieves a list of products/plus currently snoozed (disabled) for the configured Location.
    /// Queries Deliverect API with an account/location selector.
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, List<DeliverectSnoozedProductDto> Snoozed)> GetSnoozedProductsAsync(string? locationIdOverride = null)
    {
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.", new List<DeliverectSnoozedProductDto>());

        var credentials = DeliverectAuthHelper.BuildCredentials();
        // The where selector is a JSON object that is serialized and then percent-escaped for the
        // query string, so {"account":"A1","location":"L1"} is sent starting with
        // %7B%22account%22.
        string whereFilter = Uri.EscapeDataString(JsonSerializer.Serialize(new { account = credentials.AccountId, location = locationId }));
        string rawPath = "/channelDisabledProducts?where=" + whereFilter;
        
        DebugHelper.Print("DeliverectApiClient.GetSnoozedProductsAsync: Requesting {0}", rawPath);

        try
        {
            var response = await SendAsync(credentials, HttpMethod.Get, rawPath);

            // A reply without a status code is logged as 0.
            DebugHelper.Print("DeliverectApiClient.GetSnoozedProductsAsync: Received HTTP {0}, Response: {1}", 
                response.StatusCode.HasValue ? (int)response.StatusCode.Value : 0, response.Body);

            if (!response.IsSuccess)
                return (response.AuthFailed ? "AuthFailed" : "Error", response.ErrorMessage!, new List<DeliverectSnoozedProductDto>());

            var snoozed = new List<DeliverectSnoozedProductDto>();
            
            try
            {
                // Parsing has its own try, so a malformed body still yields "Success" with
                // whatever entries were read before the failure, rather than an error.
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;

                // Deliverect returns { "_items": [...], "_meta": {...} } containing active disabled product entries
                JsonElement itemsArray = root;
                // When "_items" is an array its elements are read; an object without it leaves
                // itemsArray as a non-array and yields no entries.
                if (root.TryGetProperty("_items", out var itemsElem) && itemsElem.ValueKind == JsonValueKind.Array)
                {
                    itemsArray = itemsElem;
                }

                if (itemsArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in itemsArray.EnumerateArray())
                    {
                        string plu = el.TryGetProperty("plu", out var pluEl) ? (pluEl.GetString() ?? "") : "";
                        // Entries without a non-empty plu are skipped and do not count towards the
                        // total.
                        if (string.IsNullOrWhiteSpace(plu)) continue;

                        string? name = el.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                        // ToString keeps numeric channel IDs as text; a missing channel stays
                        // null, which the log line below shows as "all".
                        string? channel = el.TryGetProperty("channel", out var chEl) ? chEl.ToString() : null;
                        string? start = el.TryGetProperty("snoozeStart", out var startEl) ? startEl.GetString() : null;
                        string? end = el.TryGetProperty("snoozeEnd", out var endEl) ? endEl.GetString() : null;

                        // IsIndefinite comes only from snoozeEnd: a null or empty end means the
                        // product is snoozed with no end.
                        snoozed.Add(new DeliverectSnoozedProductDto
                        {
                            Plu = plu,
                            Name = name,
                            Channel = channel,
                            SnoozeStart = start,
                            SnoozeEnd = end,
                            IsIndefinite = string.IsNullOrEmpty(end)
                        });
                    }
                }
            }
            catch (Exception parseEx)
            {
                DebugHelper.Print("Warning: Failed to parse disabled products JSON: {0}", parseEx.Message);
            }

            DebugHelper.Print("DeliverectApiClient.GetSnoozedProductsAsync: Successfully found {0} disabled product(s).", snoozed.Count);
            foreach (var item in snoozed)
            {
                DebugHelper.Print("   -> PLU: {0}, Name: {1}, Channel: {2}, End: {3}", 
                    item.Plu, item.Name ?? "(null)", item.Channel ?? "all", item.SnoozeEnd ?? "indefinite");
            }

            return ("Success", $"Retrieved {snoozed.Count} snoozed product(s).", snoozed);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect GetSnoozedProducts Exception: {0}", ex);
            return ("Exception", $"Failed to retrieve snoozed products from Deliverect: {ex.Message}", new List<DeliverectSnoozedProductDto>());
        }
    }

    /// <summary>
    /// Applies a preparation time delay to an order in Deliverect.
    /// POST https://api.staging.deliverect.com/updatePreparationTime
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage)> UpdateOrderPreparationTimeAsync(
        string deliverectOrderId,
        int minutes)
    {
        // Both checks run before any credentials are built or requests sent.
        if (string.IsNullOrWhiteSpace(deliverectOrderId))
            return ("InvalidParameters", "Deliverect_Order_ID is required.");

        // minutes must be at least 1, so 0 or -5 returns InvalidParameters.
        if (minutes <= 0)
            return ("InvalidParameters", "Minutes must be a positive integer.");

        // The anonymous object serializes with its names as written, giving
        // {"orderId":"O1","minutes":15} for order O1 and 15 minutes.
        var payload = new { orderId = deliverectOrderId, minutes };

        string jsonPayload = JsonSerializer.Serialize(payload);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Post, "/updatePreparationTime", jsonPayload);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Prep Delay Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!);
            }

            DebugHelper.Print("Deliverect Order Prep Delay of {0} mins applied to Order {1}.", minutes, deliverectOrderId);
            return ("Success", $"Preparation delay of {minutes} minutes successfully applied.");
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Prep Delay Exception: {0}", ex);
            return ("Exception", $"Failed to update preparation time in Deliverect: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the order-status callback the Deliverect Staging API expects after an order is
    /// ingested via POST /orders:
    ///   POST {baseUrl}/orderStatus/:orderid
    ///   header  Authorization: Bearer {opaque accessToken}
    ///   body    { order, status }
    /// Staging acknowledges with HTTP 200 / { result: "OK", error: null, message: null }.
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, string Body)> UpdateOrderStatusInDeliverectAsync(
        string deliverectOrderId,
        int status,
        string? receiptId = null,
        string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(deliverectOrderId))
            return ("InvalidParameters", "Deliverect_Order_ID is required.", string.Empty);

        // Fail fast: this call happens inline in front of a cashier endpoint (take order,
        // refuse order). A stalled Deliverect connection must not park that request for the
        // whole HttpClient timeout - the caller keeps its result either way.
        var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // Optional properties are omitted entirely when not supplied, keeping the payload minimal.
            bool hasReceipt = receiptId == string.Empty || !string.IsNullOrWhiteSpace(receiptId);
            object payload;
            // Four anonymous shapes cover each combination of receiptId and reason; receiptId "R1"
            // with no reason gives {"order":"O1","status":s,"receiptId":"R1"}.
            if (hasReceipt && !string.IsNullOrWhiteSpace(reason))
                payload = new { order = deliverectOrderId, status, receiptId, reason };
            else if (hasReceipt)
                payload = new { order = deliverectOrderId, status, receiptId };
            else if (!string.IsNullOrWhiteSpace(reason))
                payload = new { order = deliverectOrderId, status, reason };
            else
                payload = new { order = deliverectOrderId, status };
            string jsonBody = JsonSerializer.Serialize(payload);

            try
            {
                var credentials = DeliverectAuthHelper.BuildCredentials();
                // The callback runs ReadOrderStatusReply on each reply, so a body with error
                // "invalid_token" can be treated as a token rejection as well as a plain HTTP 401.
                var response = await SendAsync(credentials, HttpMethod.Post, $"/orderStatus/{deliverectOrderId}", jsonBody, (httpStatus, body) =>
                {
                    return ReadOrderStatusReply(httpStatus, body).TokenRejected;
                }, deadline.Token);

                // Only AuthFailed is checked here; IsSuccess is not consulted, and the reply is
                // judged by ReadOrderStatusReply, which needs HTTP 200 and result "OK".
                if (response.AuthFailed)
                    return ("AuthFailed", response.ErrorMessage!, response.Body);

                // A missing status code is read as 500, so such a reply can never count as
                // confirmed.
                var outcome = ReadOrderStatusReply(response.StatusCode ?? HttpStatusCode.InternalServerError, response.Body);
                if (outcome.Ok)
                    return ("Success", $"Order status {status} confirmed by Deliverect.", response.Body);

                return ("Error", $"Deliverect did not confirm status {status}: {outcome.Detail}", response.Body);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                return ("Timeout", $"Timed out waiting for Deliverect to confirm status {status}.", string.Empty);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("Deliverect Status Callback Exception: {0}", ex);
                return ("Exception", $"Failed to update order status in Deliverect: {ex.Message}", string.Empty);
            }
        }
        finally
        {
            // Disposing in finally covers every return path, including the early returns inside
            // the inner try.
            deadline.Dispose();
        }
    }

    /// <summary>
    /// Interprets a reply from the Deliverect orderStatus endpoint:
    ///   - HTTP 200, { result: "OK", error: null, message: null } is an acknowledgement.
    /// An invalid_token rejection (stale or revoked token) is reported so the caller's
    /// DeliverectAuthHelper.Gateway can drop the cache and retry once with a fresh token.
    /// </summary>
    internal static (bool Ok, bool TokenRejected, string Detail) ReadOrderStatusReply(HttpStatusCode httpStatus, string body)
    {
        // Example: a non-JSON 502 body leaves all three values null and yields Ok false,
        // TokenRejected false and Detail "HTTP 502 (BadGateway).".
        string? result = null, error = null, detail = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // A JsonException from a non-JSON body is swallowed so the status code alone
                // decides; a JSON array or scalar root also leaves the three values null.
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object)
                {
                    result = ReadReplyString(json.RootElement, "result");
                    error = ReadReplyString(json.RootElement, "error");
                    // Detail prefers message, then reason, then error_description; because
                    // ReadReplyString returns null for missing, non-string or blank values, a JSON
                    // null counts as absent.
                    detail = ReadReplyString(json.RootElement, "message")
                             ?? ReadReplyString(json.RootElement, "reason")
                             ?? ReadReplyString(json.RootElement, "error_description");
                }
            }
            catch (JsonException) { /* non-JSON error page; status code decides */ }
        }

        // Example: 401 with {"error":"invalid_token","error_description":"expired"} gives
        // TokenRejected true, Ok false and Detail "expired".
        bool tokenRejected = httpStatus == HttpStatusCode.Unauthorized || error == "invalid_token";
        // Example: 200 with {"result":"OK","error":null,"message":null} gives Ok true, while 200
        // with result "OK" and error "busy" gives Ok false with Detail "busy".
        bool ok = httpStatus == HttpStatusCode.OK && result == "OK" && error == null && !tokenRejected;
        string? fallback = httpStatus == HttpStatusCode.OK ? "HTTP 200 did not contain result OK." : $"HTTP {(int)httpStatus} ({httpStatus}).";
        // Detail falls back in order to the detail text, the error, the result when it is not
        // "OK", and then the fallback. An acknowledged reply therefore still carries the HTTP 200
        // fallback text, which UpdateOrderStatusInDeliverectAsync ignores when Ok is true.
        return (ok, tokenRejected, detail ?? error ?? (result != "OK" ? result : null) ?? fallback);
    }

    /// <summary>
    /// Returns the named property only when it is a non-blank JSON string, which lets callers chain
    /// with ?? to the next candidate; the lookup is case-sensitive.
    /// </summary>
    private static string? ReadReplyString(JsonElement json, string name)
    {
        if (!json.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            return null;
        return value.GetString();
    }

    /// <summary>
    /// Synchronizes the entire Jasmine menu structure (Categories, Products, Modifier Groups, and Modifiers)
    /// to Deliverect via the productAndCategories async endpoint.
    /// Returns HTTP 200 (Job queued), and the ErrorCode/ErrorMessage on failure.
    /// </summary>
    public static async Task<(
        string ErrorCode,
        string ErrorMessage,
        string JobId,
        string RequestBody,
        long MenuId,
        int ProductCount,
        int CategoryCount)> SyncOutletMenuAsync(long? menuIdOverride = null, bool syncPromotionalPrices = true)
    {
        // Reuse the exact payload builder the scheduled sync uses
        var menuResult = await DeliverectMenuBuilder.BuildMenuPayloadAsync(menuIdOverride, syncPromotionalPrices);
        // A build failure stops before any HTTP call and returns zeros for menu ID and counts; the
        // build call sits outside the try, so an exception from it is not caught here.
        if (menuResult.status != "Success" || menuResult.payload == null)
            return ("BuildFailed", $"Menu assembly failed: {menuResult.message}", string.Empty, string.Empty, 0, 0, 0);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            // The body sent is menuResult.jsonRaw, the already serialized text from the menu
            // builder, not a new serialization of Payload.
            var response = await SendAsync(credentials, HttpMethod.Post, "/productAndCategories", menuResult.jsonRaw);
            // The reply only confirms that the upload was accepted; the job ID extracted below is
            // what identifies the queued work.
            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Sync Menu Error: {0}", response.ErrorMessage);
                // On failure the fourth item carries the response body, together with the
                // builder's menu ID and counts.
                return (response.ErrorCode!, response.ErrorMessage!, string.Empty, response.Body, menuResult.menuId, menuResult.productsCount, menuResult.categoriesCount);
            }

            // Extract jobId / id from the response if present
            string jobId = string.Empty;
            try
            {
                // The job ID is taken from "jobId", otherwise from "_id"; a non-string value or an
                // unparsable body throws inside this try and is ignored, leaving jobId empty.
                using var doc = JsonDocument.Parse(response.Body);
                if (doc.RootElement.TryGetProperty("jobId", out var jobIdProp))
                    jobId = jobIdProp.GetString() ?? string.Empty;
                else if (doc.RootElement.TryGetProperty("_id", out var idProp))
                    jobId = idProp.GetString() ?? string.Empty;
            }
            catch { /* ignore parse errors of the success response */ }

            string successMsg = $"Menu synchronized successfully. Products: {menuResult.productsCount}, Categories: {menuResult.categoriesCount}.";
            // Logs the configured location ID, since this method takes no location override.
            DebugHelper.Print("Deliverect Menu Sync Success for Location {0}. Job ID: {1}", AppConfig.Deliverect_Location_ID, jobId);
            return ("Success", successMsg, jobId, response.Body, menuResult.menuId, menuResult.productsCount, menuResult.categoriesCount);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Menu Sync Exception: {0}", ex);
            // On exception the menu ID is kept but both counts are reported as 0.
            return ("Exception", $"Failed to synchronize menu to Deliverect: {ex.Message}", string.Empty, string.Empty, menuResult.menuId, 0, 0);
        }
    }

    /// <summary>
    /// Retrieves opening hours for the specified location.
    /// GET https://api.staging.deliverect.com/location/:locationId/openingHours
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, DeliverectOpeningHoursResponseDto? Result)> GetOpeningHoursAsync(string? locationIdOverride = null)
    {
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.", null);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Get, $"/location/{locationId}/openingHours");

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Get Opening Hours Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!, null);
            }

            // Case-insensitive matching lets camelCase JSON fill PascalCase DTO properties; a body
            // that is the JSON literal null deserializes to null and still returns Success.
            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var model = JsonSerializer.Deserialize<DeliverectOpeningHoursResponseDto>(response.Body, jsonOptions);
            return ("Success", "Opening hours retrieved successfully.", model);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Get Opening Hours Exception: {0}", ex);
            return ("Exception", $"Failed to retrieve opening hours: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Updates opening hours for the specified location (triggerUpdate publishes the change).
    /// POST https://api.staging.deliverect.com/locations/openingHours
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage)> UpdateOpeningHoursAsync(DeliverectUpdateOpeningHoursRequest updateRequest)
    {
        // A null OpeningHours list is rejected, but an empty list passes and is sent as it is.
        if (updateRequest == null || updateRequest.OpeningHours == null)
            return ("InvalidParameters", "Request or OpeningHours list is null.");

        // The location comes from the request object here, not from a separate override parameter.
        string locationId = !string.IsNullOrWhiteSpace(updateRequest.LocationId) ? updateRequest.LocationId : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.");

        // The single location is wrapped in a one-element Locations list, carrying the caller's
        // TriggerUpdate flag unchanged.
        var payload = new DeliverectUpdateOpeningHoursPayload
        {
            Locations = new List<DeliverectLocationOpeningHoursItem>
            {
                new DeliverectLocationOpeningHoursItem
                {
                    Id = locationId,
                    TriggerUpdate = updateRequest.TriggerUpdate,
                    OpeningHours = updateRequest.OpeningHours
                }
            }
        };

        string jsonPayload = JsonSerializer.Serialize(payload);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Post, "/locations/openingHours", jsonPayload);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Update Opening Hours Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!);
            }

            DebugHelper.Print("Deliverect Opening Hours updated successfully for Location {0}. TriggerUpdate={1}", locationId, updateRequest.TriggerUpdate);
            return ("Success", "Opening hours updated and published successfully.");
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Update Opening Hours Exception: {0}", ex);
            return ("Exception", $"Failed to update opening hours: {ex.Message}");
        }
    }

    /// <summary>
    /// Retrieves holidays for the specified location.
    /// GET https://api.staging.deliverect.com/location/:locationId/holidays
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, List<DeliverectHolidayDto>? Holidays)> GetHolidaysAsync(string? locationIdOverride = null)
    {
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.", null);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Get, $"/location/{locationId}/holidays");

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Get Holidays Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!, null);
            }

            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var model = JsonSerializer.Deserialize<DeliverectHolidaysResponseDto>(response.Body, jsonOptions);
            // On success a null model or null Holidays becomes an empty list, while failure paths
            // return null, so callers can tell the two apart.
            return ("Success", "Holidays retrieved successfully.", model?.Holidays ?? new List<DeliverectHolidayDto>());
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Get Holidays Exception: {0}", ex);
            return ("Exception", $"Failed to retrieve holidays: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Creates or updates holidays for the specified location.
    /// POST https://api.staging.deliverect.com/locations/holidays
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage)> UpdateHolidaysAsync(DeliverectUpdateHolidaysRequest updateRequest)
    {
        if (updateRequest == null)
            return ("InvalidParameters", "Request cannot be null.");

        string locationId = !string.IsNullOrWhiteSpace(updateRequest.LocationId) ? updateRequest.LocationId : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.");

        // Anonymous types keep property names as written, so the JSON is
        // {"locations":[{"locationId":"L1","holidays":[...]}]}; null Holidays is sent as an empty
        // array.
        var payload = new
        {
            locations = new[]
            {
                new
                {
                    locationId = locationId,
                    holidays = updateRequest.Holidays ?? new List<DeliverectHolidayDto>()
                }
            }
        };

        string jsonPayload = JsonSerializer.Serialize(payload);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Post, "/locations/holidays", jsonPayload);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect Update Holidays Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!);
            }

            DebugHelper.Print("Deliverect Holidays updated successfully for Location {0}.", locationId);
            return ("Success", "Holidays updated successfully.");
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect Update Holidays Exception: {0}", ex);
            return ("Exception", $"Failed to update holidays: {ex.Message}");
        }
    }

    /// <summary>
    /// Retrieves the channel links configured for the specified location.
    /// GET {baseUrl}/channelLinks?where={"location": ...}
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, List<(string Id, int ChannelId, string Name)> Links)> GetChannelLinksForLocationAsync(string? locationIdOverride = null)
    {
        string locationId = !string.IsNullOrWhiteSpace(locationIdOverride) ? locationIdOverride : AppConfig.Deliverect_Location_ID;
        if (string.IsNullOrWhiteSpace(locationId))
            return ("MissingLocation", "Deliverect Location_ID is not configured.", new List<(string, int, string)>());

        // The selector filters by location only, unlike the snoozed-products query, which also
        // includes the account.
        string whereFilter = Uri.EscapeDataString(JsonSerializer.Serialize(new { location = locationId }));
        string requestPath = "/channelLinks?where=" + whereFilter;
        DebugHelper.Print("DeliverectApiClient.GetChannelLinksForLocationAsync: Requesting {0}", requestPath);

        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Get, requestPath);

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect GetChannelLinks Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!, new List<(string, int, string)>());
            }

            var links = new List<(string, int, string)>();
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                JsonElement items = root;
                // Accepts either a bare array or an object whose "_items" is an array; the
                // ValueKind check keeps TryGetProperty from being called on an array root.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("_items", out var itemsProp) && itemsProp.ValueKind == JsonValueKind.Array)
                    items = itemsProp;
                if (items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in items.EnumerateArray())
                    {
                        string id = el.TryGetProperty("_id", out var idProp) ? idProp.GetString() ?? string.Empty : string.Empty;
                        int channelId = 0;
                        // channel is tried before channelId, and a value that is not an Int32
                        // number leaves channelId at 0.
                        if (el.TryGetProperty("channel", out var chProp) && chProp.TryGetInt32(out int ch))
                            channelId = ch;
                        else if (el.TryGetProperty("channelId", out var cidProp) && cidProp.TryGetInt32(out int cid))
                            channelId = cid;
                        string name = el.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
                        // Links without a non-blank _id are dropped, and id and name are trimmed
                        // before being stored.
                        if (!string.IsNullOrWhiteSpace(id))
                            links.Add((id.Trim(), channelId, name.Trim()));
                    }
                }
            }
            catch (Exception parseEx)
            {
                DebugHelper.Print("Deliverect GetChannelLinks parse error: {0}", parseEx);
                // A parse failure here returns ParseError with an empty list, discarding any links
                // already read, unlike the snoozed-products parse.
                return ("ParseError", $"Failed to parse channelLinks response: {parseEx.Message}", new List<(string, int, string)>());
            }

            DebugHelper.Print("DeliverectApiClient.GetChannelLinksForLocationAsync: Found {0} channel links.", links.Count);
            return ("Success", $"Found {links.Count} channel links.", links);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect GetChannelLinks Exception: {0}", ex);
            return ("Exception", $"Failed to fetch channel links: {ex.Message}", new List<(string, int, string)>());
        }
    }

    /// <summary>
    /// Gets all channels configured in Deliverect for the merchant account.
    /// GET https://api.staging.deliverect.com/allChannels
    /// </summary>
    public static async Task<(string ErrorCode, string ErrorMessage, List<(int ChannelId, string Name)> Channels)> GetAllChannelsAsync()
    {
        DebugHelper.Print("DeliverectApiClient.GetAllChannelsAsync: Requesting /allChannels");
        try
        {
            var credentials = DeliverectAuthHelper.BuildCredentials();
            var response = await SendAsync(credentials, HttpMethod.Get, "/allChannels");

            if (!response.IsSuccess)
            {
                DebugHelper.Print("Deliverect GetAllChannels Error: {0}", response.ErrorMessage);
                return (response.ErrorCode!, response.ErrorMessage!, new List<(int, string)>());
            }

            var channels = new List<(int, string)>();
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                JsonElement items = root;
                // The same root handling as for channel links: a bare array or an object's
                // "_items" array.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("_items", out var itemsProp) && itemsProp.ValueKind == JsonValueKind.Array)
                    items = itemsProp;
                if (items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in items.EnumerateArray())
                    {
                        int channelId = 0;
                        // This is the reverse of the channel-links order: channelId is tried
                        // before channel.
                        if (el.TryGetProperty("channelId", out var cidProp) && cidProp.TryGetInt32(out int cid))
                            channelId = cid;
                        else if (el.TryGetProperty("channel", out var chProp) && chProp.TryGetInt32(out int ch))
                            channelId = ch;
                        string name = el.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
                        // Only entries with a positive ID and a non-blank name are kept, so
                        // {"channelId":0,"name":"X"} is skipped.
                        if (channelId > 0 && !string.IsNullOrWhiteSpace(name))
                            channels.Add((channelId, name.Trim()));
                    }
                }
            }
            catch (Exception parseEx)
            {
                DebugHelper.Print("Deliverect GetAllChannels parse error: {0}", parseEx);
                return ("ParseError", $"Failed to parse channels response: {parseEx.Message}", new List<(int, string)>());
            }

            DebugHelper.Print("DeliverectApiClient.GetAllChannelsAsync: Successfully retrieved {0} channels.", channels.Count);
            return ("Success", $"Retrieved {channels.Count} channels from Deliverect.", channels);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("Deliverect GetAllChannels Exception: {0}", ex);
            return ("Exception", $"Failed to fetch channels from Deliverect: {ex.Message}", new List<(int, string)>());
        }
    }
}
