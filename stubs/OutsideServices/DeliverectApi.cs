// Stand-in for the Deliverect API: the OAuth client-credentials token and the routes that
// DeliverectApiClient calls (paths after its base URL, here /deliverect). What it answers follows
// from the "deliverect" part of seed.json and from what it was sent; /standin/deliverect/... reads
// back what it received.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static OutsideServicesStandIn.RequestReading;

namespace OutsideServicesStandIn;

public sealed class DeliverectState
{
    public sealed record Client(string ClientId, string ClientSecret, string AccountId);
    public sealed record Token(string AccountId, DateTime ExpiresUtc);

    public sealed class Link
    {
        public string Id = "";
        public int Channel;
        public string Name = "";
        public string Status = "";
        public bool IsActive = true;
        public int? PreparationTimeDelay;
        public string? DisableAt;
    }

    public sealed class Snooze
    {
        public string Plu = "";
        public string SnoozeStart = "";
        public string? SnoozeEnd;
    }

    public sealed class Location
    {
        public string Id = "";
        public string AccountId = "";
        public string Name = "";
        public List<Link> Links = new();
        public JsonArray OpeningHours = new();
        public JsonArray Holidays = new();
        public string? Readiness;
        public readonly List<JsonObject> StoreStatusUpdates = new();
        public readonly Dictionary<string, Snooze> Snoozes = new();
        public readonly Dictionary<string, string> ProductNames = new();
        public readonly List<JsonObject> Menus = new();
    }

    public readonly object Gate = new();
    public readonly int TokenLifetimeSeconds;
    public readonly List<Client> Clients = new();
    public readonly Dictionary<string, Token> Tokens = new();
    public readonly Dictionary<string, Location> Locations = new();
    public readonly JsonArray Channels;
    public readonly Dictionary<string, List<JsonObject>> OrderStatuses = new();
    public readonly Dictionary<string, List<JsonObject>> PreparationTimes = new();

    public DeliverectState(JsonObject seed)
    {
        TokenLifetimeSeconds = (int)Long(seed["tokenLifetimeSeconds"])!.Value;
        foreach (var c in seed["clients"]!.AsArray())
            Clients.Add(new Client(Str(c!["clientId"])!, Str(c["clientSecret"])!, Str(c["accountId"])!));
        Channels = seed["channels"]!.AsArray();
        foreach (var l in seed["locations"]!.AsArray())
        {
            var location = new Location
            {
                Id = Str(l!["id"])!,
                AccountId = Str(l["accountId"])!,
                Name = Str(l["name"])!,
                OpeningHours = l["openingHours"]!.DeepClone().AsArray(),
                Holidays = l["holidays"]!.DeepClone().AsArray(),
            };
            foreach (var k in l["channelLinks"]!.AsArray())
                location.Links.Add(new Link { Id = Str(k!["id"])!, Channel = (int)Long(k["channel"])!.Value, Name = Str(k["name"])!, Status = Str(k["status"])! });
            Locations[location.Id] = location;
        }
    }

    /// <summary>The account a live token was issued for, or null for an unknown or expired token.</summary>
    public string? AccountOf(string? token)
    {
        lock (Gate)
            return token != null && Tokens.TryGetValue(token, out var t) && t.ExpiresUtc > DateTime.UtcNow ? t.AccountId : null;
    }

    public Location? LocationOf(string accountId, string? locationId) =>
        locationId != null && Locations.TryGetValue(locationId, out var l) && l.AccountId == accountId ? l : null;
}

public static class DeliverectApi
{
    private static string Account(HttpContext http) => (string)http.Items["deliverect.account"]!;

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new { result = "FAIL", error, message }, statusCode: status);

    private static IResult NoLocation(string? id) => Error(404, "not_found", $"Location '{id}' is not known for this account.");

    public static void Map(WebApplication app)
    {
        var root = app.MapGroup("/deliverect");
        root.MapPost("/oauth/token", IssueToken);

        var api = root.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var state = http.RequestServices.GetRequiredService<DeliverectState>();
            string header = http.Request.Headers.Authorization.ToString();
            string? token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
            var account = state.AccountOf(token);
            if (account == null)
                return Results.Json(new { error = "invalid_token", error_description = token == null ? "No bearer token was sent." : "The bearer token is unknown or has expired." }, statusCode: 401);
            http.Items["deliverect.account"] = account;
            return await next(ctx);
        });

        api.MapPut("/locations/{locationId}/readiness/pos", SetReadiness);
        api.MapPost("/updateStoreStatus/{locationId}", UpdateStoreStatus);
        api.MapPost("/products/snoozeByPlus", SnoozeByPlus);
        api.MapGet("/channelDisabledProducts", ChannelDisabledProducts);
        api.MapPost("/updatePreparationTime", UpdatePreparationTime);
        api.MapPost("/orderStatus/{orderId}", OrderStatus);
        api.MapPost("/productAndCategories", ProductAndCategories);
        api.MapGet("/location/{locationId}/openingHours", GetOpeningHours);
        api.MapPost("/locations/openingHours", SetOpeningHours);
        api.MapGet("/location/{locationId}/holidays", GetHolidays);
        api.MapPost("/locations/holidays", SetHolidays);
        api.MapGet("/channelLinks", ChannelLinks);
        api.MapGet("/allChannels", AllChannels);

        app.MapGet("/standin/deliverect/orders/{orderId}", ReadOrder);
        app.MapGet("/standin/deliverect/locations/{locationId}", ReadLocation);
        app.MapPost("/standin/deliverect/expire-tokens", ExpireTokens);
    }

    // POST /oauth/token: client credentials, as JSON (DeliverectOAuthTokenRequest) or as a form.
    private static async Task<IResult> IssueToken(HttpRequest request, DeliverectState state)
    {
        string? clientId, clientSecret, grantType;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            clientId = form["client_id"];
            clientSecret = form["client_secret"];
            grantType = form["grant_type"];
        }
        else
        {
            var body = await ReadJsonObjectAsync(request);
            clientId = Str(body?["client_id"]);
            clientSecret = Str(body?["client_secret"]);
            grantType = Str(body?["grant_type"]);
        }

        if (!string.IsNullOrEmpty(grantType) && grantType != "client_credentials")
            return Results.Json(new { error = "unsupported_grant_type", error_description = $"Grant type '{grantType}' is not supported." }, statusCode: 400);

        var client = state.Clients.FirstOrDefault(c => c.ClientId == clientId && c.ClientSecret == clientSecret);
        if (client == null)
            return Results.Json(new { error = "invalid_client", error_description = "Unknown client id or wrong client secret." }, statusCode: 401);

        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var expires = DateTime.UtcNow.AddSeconds(state.TokenLifetimeSeconds);
        lock (state.Gate) state.Tokens[token] = new DeliverectState.Token(client.AccountId, expires);
        return Results.Json(new
        {
            access_token = token,
            token_type = "Bearer",
            expires_in = state.TokenLifetimeSeconds,
            expires_at = new DateTimeOffset(expires).ToUnixTimeSeconds(),
        });
    }

    // PUT /locations/{id}/readiness/pos  { status: online | offline }
    private static async Task<IResult> SetReadiness(string locationId, HttpContext http, DeliverectState state)
    {
        var location = state.LocationOf(Account(http), locationId);
        if (location == null) return NoLocation(locationId);
        var body = await ReadJsonObjectAsync(http.Request);
        string? status = Str(body?["status"]);
        if (status != "online" && status != "offline")
            return Error(400, "invalid_status", "status must be 'online' or 'offline'.");
        lock (state.Gate) location.Readiness = status;
        return Results.Json(new { location = locationId, status });
    }

    // POST /updateStoreStatus/{id}  { isActive, preparationTimeDelay?, channelLinks?, disableAt? }
    // Answers one channelLinks entry per link it was asked to change; a link that is unknown or not
    // in the "active" lifecycle status cannot follow and is reported stopped, with the reason.
    private static async Task<IResult> UpdateStoreStatus(string locationId, HttpContext http, DeliverectState state)
    {
        var location = state.LocationOf(Account(http), locationId);
        if (location == null) return NoLocation(locationId);
        var body = await ReadJsonObjectAsync(http.Request);
        if (body == null) return Error(400, "invalid_body", "A JSON object is required.");
        bool isActive = Bool(body["isActive"]) ?? true;
        int? delay = (int?)Long(body["preparationTimeDelay"]);
        string? disableAt = Str(body["disableAt"]);
        var asked = body["channelLinks"] is JsonArray a ? a.Select(Str).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList() : null;

        var answer = new JsonArray();
        lock (state.Gate)
        {
            foreach (var id in asked ?? location.Links.Select(l => l.Id).ToList())
            {
                var link = location.Links.FirstOrDefault(l => l.Id == id);
                if (link == null)
                {
                    answer.Add(new JsonObject { ["stopped"] = true, ["reason"] = $"Channel link '{id}' is not linked to this location." });
                    continue;
                }
                if (link.Status != "active")
                {
                    answer.Add(new JsonObject { ["channel"] = link.Channel, ["stopped"] = true, ["reason"] = $"{link.Name} channel link is {link.Status}." });
                    continue;
                }
                link.IsActive = isActive;
                link.PreparationTimeDelay = delay;
                link.DisableAt = disableAt;
                answer.Add(new JsonObject { ["channel"] = link.Channel, ["stopped"] = false, ["reason"] = "" });
            }
            body["receivedAtUtc"] = DateTime.UtcNow;
            location.StoreStatusUpdates.Add(body);
        }
        return Results.Json(new JsonObject { ["channelLinks"] = answer });
    }

    // POST /products/snoozeByPlus  { account, location, plus[], snoozeStart?, snoozeEnd? }
    // An end in the past lifts the snooze; otherwise the PLUs stay disabled until the end (or
    // until lifted when no end is given).
    private static async Task<IResult> SnoozeByPlus(HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        if (body == null) return Error(400, "invalid_body", "A JSON object is required.");
        string account = Account(http);
        if (Str(body["account"]) != account)
            return Error(403, "forbidden", $"Account '{Str(body["account"])}' does not match the token's account.");
        var location = state.LocationOf(account, Str(body["location"]));
        if (location == null) return NoLocation(Str(body["location"]));
        var plus = body["plus"] is JsonArray p ? p.Select(Str).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList() : new List<string>();
        if (plus.Count == 0) return Error(400, "invalid_plus", "plus must list at least one PLU.");

        string? start = Str(body["snoozeStart"]);
        string? end = Str(body["snoozeEnd"]);
        var endUtc = UtcTime(end);
        if (end != null && endUtc == null) return Error(400, "invalid_snoozeEnd", $"snoozeEnd '{end}' is not a date-time.");
        bool lift = endUtc <= DateTime.UtcNow;
        lock (state.Gate)
        {
            foreach (var plu in plus)
            {
                if (lift) location.Snoozes.Remove(plu);
                else location.Snoozes[plu] = new DeliverectState.Snooze { Plu = plu, SnoozeStart = start ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), SnoozeEnd = end };
            }
        }
        return Results.Json(new { location = location.Id, plus, snoozed = !lift });
    }

    // GET /channelDisabledProducts?where={"account":..,"location":..}: the PLUs snoozed now.
    private static IResult ChannelDisabledProducts(HttpContext http, DeliverectState state)
    {
        string account = Account(http);
        JsonObject? where;
        try { where = JsonNode.Parse(http.Request.Query["where"].ToString() is { Length: > 0 } w ? w : "{}") as JsonObject; }
        catch (JsonException) { return Error(400, "invalid_where", "where must be a JSON object."); }
        string? wantedAccount = Str(where?["account"]);
        string? wantedLocation = Str(where?["location"]);

        var items = new JsonArray();
        if (wantedAccount == null || wantedAccount == account)
        {
            lock (state.Gate)
            {
                foreach (var location in state.Locations.Values.Where(l => l.AccountId == account && (wantedLocation == null || l.Id == wantedLocation)))
                {
                    foreach (var s in location.Snoozes.Values.Where(s => s.SnoozeEnd == null || UtcTime(s.SnoozeEnd) > DateTime.UtcNow))
                    {
                        items.Add(new JsonObject
                        {
                            ["plu"] = s.Plu,
                            ["name"] = location.ProductNames.GetValueOrDefault(s.Plu),
                            ["location"] = location.Id,
                            ["snoozeStart"] = s.SnoozeStart,
                            ["snoozeEnd"] = s.SnoozeEnd,
                        });
                    }
                }
            }
        }
        return Results.Json(new JsonObject { ["_items"] = items, ["_meta"] = new JsonObject { ["total"] = items.Count } });
    }

    // POST /updatePreparationTime  { orderId, minutes }
    private static async Task<IResult> UpdatePreparationTime(HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        string? orderId = Str(body?["orderId"]);
        long? minutes = Long(body?["minutes"]);
        if (string.IsNullOrWhiteSpace(orderId) || minutes is null or <= 0)
            return Error(400, "invalid_body", "orderId and a positive minutes are required.");
        lock (state.Gate)
        {
            if (!state.PreparationTimes.TryGetValue(orderId, out var list)) state.PreparationTimes[orderId] = list = new();
            list.Add(new JsonObject { ["minutes"] = minutes, ["receivedAtUtc"] = DateTime.UtcNow });
        }
        return Results.Json(new { orderId, minutes });
    }

    // POST /orderStatus/{orderId}  { order, status, receiptId?, reason? }: acknowledged with
    // { result: "OK", error: null, message: null } as the client expects.
    private static async Task<IResult> OrderStatus(string orderId, HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        if (body == null) return Error(400, "invalid_body", "A JSON object is required.");
        string? order = Str(body["order"]);
        if (order != null && order != orderId)
            return Error(400, "order_mismatch", $"Body order '{order}' does not match the path order '{orderId}'.");
        long? status = Long(body["status"]);
        if (status == null) return Error(400, "invalid_status", "status must be a number.");
        lock (state.Gate)
        {
            if (!state.OrderStatuses.TryGetValue(orderId, out var list)) state.OrderStatuses[orderId] = list = new();
            list.Add(new JsonObject
            {
                ["status"] = status,
                ["receiptId"] = Str(body["receiptId"]),
                ["reason"] = Str(body["reason"]),
                ["receivedAtUtc"] = DateTime.UtcNow,
            });
        }
        return Results.Json(new { result = "OK", error = (string?)null, message = (string?)null });
    }

    // POST /productAndCategories  { accountId, locationId, products[], categories[] }: queued as a job.
    private static async Task<IResult> ProductAndCategories(HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        if (body == null) return Error(400, "invalid_body", "A JSON object is required.");
        string account = Account(http);
        if (Str(body["accountId"]) != account)
            return Error(403, "forbidden", $"Account '{Str(body["accountId"])}' does not match the token's account.");
        var location = state.LocationOf(account, Str(body["locationId"]));
        if (location == null) return NoLocation(Str(body["locationId"]));
        var products = body["products"] as JsonArray ?? new JsonArray();
        var categories = body["categories"] as JsonArray ?? new JsonArray();

        string jobId = Guid.NewGuid().ToString("N");
        lock (state.Gate)
        {
            location.ProductNames.Clear();
            foreach (var p in products.OfType<JsonObject>())
            {
                string? plu = Str(p["plu"]);
                if (!string.IsNullOrEmpty(plu)) location.ProductNames[plu] = Str(p["name"]) ?? "";
            }
            location.Menus.Add(new JsonObject
            {
                ["jobId"] = jobId,
                ["productCount"] = products.Count,
                ["categoryCount"] = categories.Count,
                ["receivedAtUtc"] = DateTime.UtcNow,
            });
        }
        return Results.Json(new { jobId });
    }

    // GET /location/{id}/openingHours: the location, its weekly hours and its channel links.
    private static IResult GetOpeningHours(string locationId, HttpContext http, DeliverectState state)
    {
        var location = state.LocationOf(Account(http), locationId);
        if (location == null) return NoLocation(locationId);
        lock (state.Gate)
        {
            return Results.Json(new JsonObject
            {
                ["id"] = location.Id,
                ["locationName"] = location.Name,
                ["openingHours"] = location.OpeningHours.DeepClone(),
                ["channels"] = new JsonArray(location.Links.Select(l => (JsonNode)new JsonObject
                {
                    ["id"] = l.Id,
                    ["channelName"] = l.Name,
                    ["channel"] = l.Channel,
                    ["status"] = l.Status,
                }).ToArray()),
            });
        }
    }

    // POST /locations/openingHours  { locations: [ { id, triggerUpdate, openingHours[] } ] }
    private static async Task<IResult> SetOpeningHours(HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        if (body?["locations"] is not JsonArray items) return Error(400, "invalid_body", "locations is required.");
        string account = Account(http);
        var saved = new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            string? id = Str(item["id"]) ?? Str(item["locationId"]);
            var location = state.LocationOf(account, id);
            if (location == null) return NoLocation(id);
            if (item["openingHours"] is not JsonArray hours) return Error(400, "invalid_openingHours", "openingHours must be a list.");
            foreach (var h in hours)
            {
                long? day = Long(h?["dayOfWeek"]);
                if (day is null or < 1 or > 7 || !TimeOnly.TryParseExact(Str(h!["startTime"]), "HH:mm", out _) || !TimeOnly.TryParseExact(Str(h["endTime"]), "HH:mm", out _))
                    return Error(400, "invalid_openingHours", $"Each opening hour needs dayOfWeek 1-7 and startTime/endTime as HH:mm: {h?.ToJsonString()}");
            }
            lock (state.Gate) location.OpeningHours = hours.DeepClone().AsArray();
            saved.Add(new JsonObject { ["id"] = location.Id, ["openingHours"] = hours.Count });
        }
        return Results.Json(new JsonObject { ["locations"] = saved });
    }

    // GET /location/{id}/holidays
    private static IResult GetHolidays(string locationId, HttpContext http, DeliverectState state)
    {
        var location = state.LocationOf(Account(http), locationId);
        if (location == null) return NoLocation(locationId);
        lock (state.Gate) return Results.Json(new JsonObject { ["holidays"] = location.Holidays.DeepClone() });
    }

    // POST /locations/holidays  { locations: [ { locationId, holidays: [ { startTime, endTime } ] } ] }
    private static async Task<IResult> SetHolidays(HttpContext http, DeliverectState state)
    {
        var body = await ReadJsonObjectAsync(http.Request);
        if (body?["locations"] is not JsonArray items) return Error(400, "invalid_body", "locations is required.");
        string account = Account(http);
        var saved = new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            string? id = Str(item["locationId"]) ?? Str(item["id"]);
            var location = state.LocationOf(account, id);
            if (location == null) return NoLocation(id);
            var holidays = item["holidays"] as JsonArray ?? new JsonArray();
            foreach (var h in holidays)
            {
                var from = UtcTime(Str(h?["startTime"]));
                var to = UtcTime(Str(h?["endTime"]));
                if (from == null || to == null || to < from)
                    return Error(400, "invalid_holidays", $"Each holiday needs startTime and a later endTime: {h?.ToJsonString()}");
            }
            lock (state.Gate) location.Holidays = holidays.DeepClone().AsArray();
            saved.Add(new JsonObject { ["locationId"] = location.Id, ["holidays"] = holidays.Count });
        }
        return Results.Json(new JsonObject { ["locations"] = saved });
    }

    // GET /channelLinks?where={"location":..}
    private static IResult ChannelLinks(HttpContext http, DeliverectState state)
    {
        string account = Account(http);
        JsonObject? where;
        try { where = JsonNode.Parse(http.Request.Query["where"].ToString() is { Length: > 0 } w ? w : "{}") as JsonObject; }
        catch (JsonException) { return Error(400, "invalid_where", "where must be a JSON object."); }
        string? wantedLocation = Str(where?["location"]);
        var items = new JsonArray();
        foreach (var location in state.Locations.Values.Where(l => l.AccountId == account && (wantedLocation == null || l.Id == wantedLocation)))
        {
            foreach (var link in location.Links)
                items.Add(new JsonObject { ["_id"] = link.Id, ["channel"] = link.Channel, ["name"] = link.Name, ["location"] = location.Id, ["status"] = link.Status });
        }
        return Results.Json(new JsonObject { ["_items"] = items, ["_meta"] = new JsonObject { ["total"] = items.Count } });
    }

    // GET /allChannels: the channel catalogue.
    private static IResult AllChannels(DeliverectState state) =>
        Results.Json(new JsonObject { ["_items"] = state.Channels.DeepClone() });

    // ─── Read-back for runs ──────────────────────────────────────────────

    private static IResult ReadOrder(string orderId, DeliverectState state)
    {
        lock (state.Gate)
        {
            return Results.Json(new JsonObject
            {
                ["orderId"] = orderId,
                ["statuses"] = new JsonArray(state.OrderStatuses.GetValueOrDefault(orderId, new()).Select(s => s.DeepClone()).ToArray()),
                ["preparationTimes"] = new JsonArray(state.PreparationTimes.GetValueOrDefault(orderId, new()).Select(s => s.DeepClone()).ToArray()),
            });
        }
    }

    private static IResult ReadLocation(string locationId, DeliverectState state)
    {
        if (!state.Locations.TryGetValue(locationId, out var l)) return NoLocation(locationId);
        lock (state.Gate)
        {
            return Results.Json(new JsonObject
            {
                ["id"] = l.Id,
                ["readiness"] = l.Readiness,
                ["channelLinks"] = new JsonArray(l.Links.Select(k => (JsonNode)new JsonObject
                {
                    ["id"] = k.Id, ["channel"] = k.Channel, ["status"] = k.Status,
                    ["isActive"] = k.IsActive, ["preparationTimeDelay"] = k.PreparationTimeDelay, ["disableAt"] = k.DisableAt,
                }).ToArray()),
                ["storeStatusUpdates"] = new JsonArray(l.StoreStatusUpdates.Select(u => u.DeepClone()).ToArray()),
                ["snoozes"] = new JsonArray(l.Snoozes.Values.Select(s => (JsonNode)new JsonObject
                {
                    ["plu"] = s.Plu, ["snoozeStart"] = s.SnoozeStart, ["snoozeEnd"] = s.SnoozeEnd,
                }).ToArray()),
                ["openingHours"] = l.OpeningHours.DeepClone(),
                ["holidays"] = l.Holidays.DeepClone(),
                ["menus"] = new JsonArray(l.Menus.Select(m => m.DeepClone()).ToArray()),
            });
        }
    }

    // Ends every token issued so far, so the next call shows how the caller renews an expired token.
    private static IResult ExpireTokens(DeliverectState state)
    {
        lock (state.Gate)
        {
            foreach (var key in state.Tokens.Keys.ToList())
                state.Tokens[key] = state.Tokens[key] with { ExpiresUtc = DateTime.UtcNow.AddSeconds(-1) };
            return Results.Json(new { expired = state.Tokens.Count });
        }
    }
}
