// Stand-in for the vendor cloud's REST API under /api/v1 (CloudServices:BaseUrl): the routes the
// LocalAPI and its JRMSCloudServicesHub proxy call, the application version check and download,
// and the licence server, which refuses every activation and finds no licence active. Answers
// follow from the "cloud" part of seed.json and from what was sent; /standin/cloud/... reads back
// what it received.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static OutsideServicesStandIn.RequestReading;

namespace OutsideServicesStandIn;

public sealed class CloudState
{
    public sealed record ApiKey(string Key, long CustomerId, long RestaurantId, long OutletId, bool Suspended);

    public readonly object Gate = new();
    public readonly Dictionary<string, ApiKey> ApiKeys = new();
    public readonly JsonArray RestaurantSettings, DeliveryCompanies, RestaurantFees, PosUsers, Drivers, CreditCustomers, AppVersions;
    public readonly List<JsonObject> Pulses = new();
    public readonly List<JsonObject> Notifications = new();
    public readonly List<JsonObject> LicenceRequests = new();
    public readonly Dictionary<string, JsonObject> HubConnections = new();

    public CloudState(JsonObject seed)
    {
        foreach (var k in seed["apiKeys"]!.AsArray())
        {
            var key = new ApiKey(Str(k!["key"])!, Long(k["Customer_ID"])!.Value, Long(k["Restaurant_ID"])!.Value, Long(k["Outlet_ID"])!.Value, Bool(k["suspended"]) ?? false);
            ApiKeys[key.Key] = key;
        }
        RestaurantSettings = seed["restaurantSettings"]!.AsArray();
        DeliveryCompanies = seed["deliveryCompanies"]!.AsArray();
        RestaurantFees = seed["restaurantFees"]!.AsArray();
        PosUsers = seed["posUsers"]!.AsArray();
        Drivers = seed["drivers"]!.AsArray();
        CreditCustomers = seed["creditCustomers"]!.AsArray();
        AppVersions = seed["appVersions"]!.AsArray();
    }

    /// <summary>Null when the key may call; otherwise the refusal: 401 for a missing or unknown key, 403 for a suspended one.</summary>
    public IResult? Refusal(string? key)
    {
        if (string.IsNullOrWhiteSpace(key) || !ApiKeys.TryGetValue(key, out var k))
            return Problem(401, "Unauthorized", string.IsNullOrWhiteSpace(key) ? "No X-Api-Key header was sent." : "The X-Api-Key is not known.");
        return k.Suspended ? Problem(403, "Suspended", $"The outlet key of Outlet_ID {k.OutletId} is suspended.") : null;
    }
}

public static class VendorCloud
{
    private static bool Is(JsonNode? record, string field, long? value) => value == null || Long(record?[field]) == value;

    private static JsonArray Copy(IEnumerable<JsonNode?> items) => new(items.Select(i => i!.DeepClone()).ToArray());

    public static void Map(WebApplication app)
    {
        var cloud = app.MapGroup("/api/v1");
        cloud.MapGet("/GeneralUtilities/GetApiStatus", () => Results.Json(new { status = "Healthy", timestamp = DateTime.UtcNow }));
        cloud.MapPost("/Licencing/ActivateLicence", ActivateLicence);
        cloud.MapGet("/Licencing/CheckLicenceStatus", CheckLicenceStatus);

        var keyed = cloud.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            return http.RequestServices.GetRequiredService<CloudState>().Refusal(http.Request.Headers["X-Api-Key"].ToString())
                   ?? await next(ctx);
        });
        keyed.MapGet("/OnPremisesSync/GetRestaurantSettings", GetRestaurantSettings);
        keyed.MapGet("/RestaurantSettings/GetDeliveryCompanies", GetDeliveryCompanies);
        keyed.MapGet("/RestaurantSettings/GetRestaurantFees", GetRestaurantFees);
        keyed.MapGet("/POSUsers/GetPOSUsersOfRestaurant", GetPosUsers);
        keyed.MapGet("/POSUsers/GetPOSRolesOfUser", GetPosRoles);
        keyed.MapPost("/POSUsers/ValidatePOSUserPIN", ValidatePin);
        keyed.MapPost("/POSUsers/ChangePosUserPassword", ChangePassword);
        keyed.MapGet("/DeliveryAddresses/GetActiveDrivers", GetActiveDrivers);
        keyed.MapGet("/CreditCustomers/GetCreditCustomers", GetCreditCustomers);
        keyed.MapPost("/Notifications/RegisterNotification", RegisterNotification);
        keyed.MapPost("/Pulses/ReceivePulse", ReceivePulse);
        keyed.MapGet("/Licencing/CheckApplicationVersion", CheckApplicationVersion);
        keyed.MapGet("/Licencing/GetApplicationDownloadURL", GetApplicationDownloadUrl);

        // The file GetApplicationDownloadURL names; fetched with no key, as a plain download.
        app.MapGet("/downloads/{fileName}", Download);

        app.MapGet("/standin/cloud/pulses", (CloudState s) => { lock (s.Gate) return Results.Json(Copy(s.Pulses)); });
        app.MapGet("/standin/cloud/notifications", (CloudState s) => { lock (s.Gate) return Results.Json(Copy(s.Notifications)); });
        app.MapGet("/standin/cloud/licence-requests", (CloudState s) => { lock (s.Gate) return Results.Json(Copy(s.LicenceRequests)); });
    }

    // GET OnPremisesSync/GetRestaurantSettings?Customer_ID&Restaurant_ID: an array of settings records.
    private static IResult GetRestaurantSettings(HttpRequest request, CloudState state)
    {
        long? customer = QueryLong(request, "Customer_ID"), restaurant = QueryLong(request, "Restaurant_ID");
        if (customer == null || restaurant == null) return Problem(400, "Invalid", "Customer_ID and Restaurant_ID are required.");
        return Results.Json(Copy(state.RestaurantSettings.Where(r => Is(r, "Customer_ID", customer) && Is(r, "Restaurant_ID", restaurant))));
    }

    // GET RestaurantSettings/GetDeliveryCompanies?Restaurant_ID: an array of DeliveryCompanyDto records.
    private static IResult GetDeliveryCompanies(HttpRequest request, CloudState state)
    {
        long? restaurant = QueryLong(request, "Restaurant_ID");
        if (restaurant == null) return Problem(400, "Invalid", "Restaurant_ID is required.");
        return Results.Json(Copy(state.DeliveryCompanies.Where(c => Is(c, "Restaurant_ID", restaurant))));
    }

    // GET RestaurantSettings/GetRestaurantFees?Restaurant_ID&activeOnly[&Customer_ID]: RestaurantFeeDto
    // records in display order.
    private static IResult GetRestaurantFees(HttpRequest request, CloudState state)
    {
        long? restaurant = QueryLong(request, "Restaurant_ID"), customer = QueryLong(request, "Customer_ID");
        if (restaurant == null) return Problem(400, "Invalid", "Restaurant_ID is required.");
        bool activeOnly = !bool.TryParse(request.Query["activeOnly"].ToString(), out var a) || a;
        var fees = state.RestaurantFees
            .Where(f => Is(f, "Restaurant_ID", restaurant) && Is(f, "Customer_ID", customer) && (!activeOnly || Bool(f!["isActive"]) == true))
            .OrderBy(f => Long(f!["Display_Order"])).ThenBy(f => Str(f!["Fee_Name_PL"])).ThenBy(f => Long(f!["Fee_ID"]));
        return Results.Json(Copy(fees));
    }

    private static JsonObject? FindUser(CloudState state, long? customer, long? restaurant, string? userId) =>
        state.PosUsers.OfType<JsonObject>().FirstOrDefault(u =>
            Is(u, "Customer_ID", customer) && Is(u, "Restaurant_ID", restaurant) && Str(u["User_ID"]) == userId && Bool(u["isActive"]) == true);

    // GET POSUsers/GetPOSUsersOfRestaurant?Customer_ID&Restaurant_ID: [{ User_ID, User_Name }] of active users.
    private static IResult GetPosUsers(HttpRequest request, CloudState state)
    {
        long? customer = QueryLong(request, "Customer_ID"), restaurant = QueryLong(request, "Restaurant_ID");
        if (customer == null || restaurant == null) return Problem(400, "Invalid", "Customer_ID and Restaurant_ID are required.");
        lock (state.Gate)
        {
            var users = state.PosUsers.Where(u => Is(u, "Customer_ID", customer) && Is(u, "Restaurant_ID", restaurant) && Bool(u!["isActive"]) == true)
                .Select(u => (JsonNode)new JsonObject { ["User_ID"] = Str(u!["User_ID"]), ["User_Name"] = Str(u["User_Name"]) });
            return Results.Json(new JsonArray(users.ToArray()));
        }
    }

    // GET POSUsers/GetPOSRolesOfUser?Customer_ID&Restaurant_ID&User_ID: [{ Role_ID, Role_Name, Role_Group }].
    private static IResult GetPosRoles(HttpRequest request, CloudState state)
    {
        string userId = request.Query["User_ID"].ToString();
        var user = FindUser(state, QueryLong(request, "Customer_ID"), QueryLong(request, "Restaurant_ID"), userId);
        if (user == null) return Problem(404, "Invalid", $"No active POS user '{userId}' in this restaurant.");
        return Results.Json(user["Roles"]!.DeepClone());
    }

    // POST POSUsers/ValidatePOSUserPIN (form: Customer_ID, Restaurant_ID, User_ID, PIN).
    private static async Task<IResult> ValidatePin(HttpRequest request, CloudState state)
    {
        if (!request.HasFormContentType) return Problem(400, "Invalid", "A form body is required.");
        var form = await request.ReadFormAsync();
        string userId = form["User_ID"].ToString();
        lock (state.Gate)
        {
            var user = FindUser(state, long.TryParse(form["Customer_ID"], out var c) ? c : -1, long.TryParse(form["Restaurant_ID"], out var r) ? r : -1, userId);
            if (user == null || Str(user["PIN"]) != form["PIN"].ToString())
                return Results.Json(new { Code = "Invalid", Description = "Wrong user or PIN." });
            return Results.Json(new { Code = "OK", Description = "PIN accepted.", User_ID = userId, User_Name = Str(user["User_Name"]) });
        }
    }

    // POST POSUsers/ChangePosUserPassword (form: Customer_ID, Restaurant_ID, User_ID, New_Password):
    // the new password is the PIN that ValidatePOSUserPIN checks from then on.
    private static async Task<IResult> ChangePassword(HttpRequest request, CloudState state)
    {
        if (!request.HasFormContentType) return Problem(400, "Invalid", "A form body is required.");
        var form = await request.ReadFormAsync();
        string userId = form["User_ID"].ToString(), password = form["New_Password"].ToString();
        if (string.IsNullOrWhiteSpace(password)) return Problem(400, "Invalid", "New_Password is required.");
        lock (state.Gate)
        {
            var user = FindUser(state, long.TryParse(form["Customer_ID"], out var c) ? c : -1, long.TryParse(form["Restaurant_ID"], out var r) ? r : -1, userId);
            if (user == null) return Results.Json(new { Code = "Invalid", Description = $"No active POS user '{userId}' in this restaurant." });
            user["PIN"] = password;
            return Results.Json(new { Code = "OK", Description = $"Password of '{userId}' changed." });
        }
    }

    // GET DeliveryAddresses/GetActiveDrivers?Customer_ID&Restaurant_ID: [{ Driver_ID, Displayed_Name }].
    private static IResult GetActiveDrivers(HttpRequest request, CloudState state)
    {
        long? customer = QueryLong(request, "Customer_ID"), restaurant = QueryLong(request, "Restaurant_ID");
        if (customer == null || restaurant == null) return Problem(400, "Invalid", "Customer_ID and Restaurant_ID are required.");
        var drivers = state.Drivers.Where(d => Is(d, "Customer_ID", customer) && Is(d, "Restaurant_ID", restaurant) && Bool(d!["isActive"]) == true)
            .Select(d => (JsonNode)new JsonObject { ["Driver_ID"] = Long(d!["Driver_ID"]), ["Displayed_Name"] = Str(d["Displayed_Name"]) });
        return Results.Json(new JsonArray(drivers.ToArray()));
    }

    // GET CreditCustomers/GetCreditCustomers?Restaurant_ID&Status_Filter&Balance_Filter:
    // [{ Account_ID, CreditCustomer_Name, Balance, Status ... }].
    private static IResult GetCreditCustomers(HttpRequest request, CloudState state)
    {
        long? restaurant = QueryLong(request, "Restaurant_ID");
        if (restaurant == null) return Problem(400, "Invalid", "Restaurant_ID is required.");
        string status = request.Query["Status_Filter"].ToString();
        bool allStatuses = status.Length == 0 || status.Equals("All", StringComparison.OrdinalIgnoreCase);
        return Results.Json(Copy(state.CreditCustomers.Where(c => Is(c, "Restaurant_ID", restaurant)
            && (allStatuses || string.Equals(Str(c!["Status"]), status, StringComparison.OrdinalIgnoreCase)))));
    }

    // POST Notifications/RegisterNotification (form: Licence_Code, Device_Token, Notification_ID,
    // Notification_Kind, Notification_Message): kept for /standin/cloud/notifications.
    private static async Task<IResult> RegisterNotification(HttpRequest request, CloudState state)
    {
        if (!request.HasFormContentType) return Problem(400, "Invalid", "A form body is required.");
        var form = await request.ReadFormAsync();
        string id = form["Notification_ID"].ToString();
        if (string.IsNullOrWhiteSpace(id)) return Problem(400, "Invalid", "Notification_ID is required.");
        var record = new JsonObject { ["Outlet_Key"] = request.Headers["X-Api-Key"].ToString(), ["Received_At_Utc"] = DateTime.UtcNow };
        foreach (var field in new[] { "Licence_Code", "Device_Token", "Notification_ID", "Notification_Kind", "Notification_Message" })
            record[field] = form[field].ToString();
        lock (state.Gate) state.Notifications.Add(record);
        return Results.Json(new { Code = "OK", Description = $"Notification {id} registered." });
    }

    // POST Pulses/ReceivePulse (multipart: Customer_ID, Restaurant_ID, Outlet_ID, Pulse_ID,
    // Generated_At_Local, Working_Date, Pulse_Data as JSON): kept for /standin/cloud/pulses.
    private static async Task<IResult> ReceivePulse(HttpRequest request, CloudState state)
    {
        if (!request.HasFormContentType) return Problem(400, "Invalid", "A multipart form body is required.");
        var form = await request.ReadFormAsync();
        string pulseId = form["Pulse_ID"].ToString();
        if (string.IsNullOrWhiteSpace(pulseId)) return Problem(400, "Invalid", "Pulse_ID is required.");
        JsonNode? data;
        try { data = JsonNode.Parse(form["Pulse_Data"].ToString()); }
        catch (JsonException ex) { return Problem(400, "Invalid", "Pulse_Data is not JSON: " + ex.Message); }
        var record = new JsonObject { ["Received_At_Utc"] = DateTime.UtcNow };
        foreach (var field in new[] { "Customer_ID", "Restaurant_ID", "Outlet_ID", "Pulse_ID", "Generated_At_Local", "Working_Date" })
            record[field] = form[field].ToString();
        record["Pulse_Data"] = data;
        lock (state.Gate) state.Pulses.Add(record);
        return Results.Json(new { Code = "OK", Description = $"Pulse {pulseId} received." });
    }

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // GET Licencing/CheckApplicationVersion?App_ID&Local_Version: { Code, Description }, Code one of
    // OK, Optional, Need to Upgrade (below the minimum version) or Invalid (unknown application).
    // The description names the latest version first, where the callers look for it.
    private static IResult CheckApplicationVersion(HttpRequest request, CloudState state)
    {
        string appId = request.Query["App_ID"].ToString();
        string local = request.Query["Local_Version"].ToString();
        var app = state.AppVersions.FirstOrDefault(a => Str(a!["App_ID"]) == appId);
        if (app == null) return Results.Json(new { Code = "Invalid", Description = $"Application '{appId}' is not registered." });
        if (!Version.TryParse(local, out var localVersion)) return Problem(400, "Invalid", $"Local_Version '{local}' is not a version number.");
        string latest = Str(app["Latest_Version"])!, minimum = Str(app["Minimum_Version"])!;
        if (Full(localVersion) >= Full(Version.Parse(latest)))
            return Results.Json(new { Code = "OK", Description = $"Version {latest} is the latest; {local} is up to date." });
        if (Full(localVersion) < Full(Version.Parse(minimum)))
            return Results.Json(new { Code = "Need to Upgrade", Description = $"Version {latest} is required: {local} is below the minimum {minimum}." });
        return Results.Json(new { Code = "Optional", Description = $"Version {latest} is available (running {local})." });
    }

    // GET Licencing/GetApplicationDownloadURL?App_ID: { URL } of the application's latest installer.
    private static IResult GetApplicationDownloadUrl(HttpRequest request, CloudState state)
    {
        string appId = request.Query["App_ID"].ToString();
        var app = state.AppVersions.FirstOrDefault(a => Str(a!["App_ID"]) == appId);
        if (app == null) return Problem(404, "Invalid", $"Application '{appId}' is not registered.");
        return Results.Json(new { URL = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(Str(app["File_Name"])!)}" });
    }

    // GET /downloads/{fileName}: a small installer file made from the application's record.
    private static IResult Download(string fileName, CloudState state)
    {
        var app = state.AppVersions.FirstOrDefault(a => Str(a!["File_Name"]) == fileName);
        if (app == null) return Results.NotFound();
        var bytes = Encoding.UTF8.GetBytes($"Stand-in installer of {Str(app["App_ID"])} version {Str(app["Latest_Version"])}\n");
        return Results.File(bytes, "application/octet-stream", fileName);
    }

    private static void RecordLicenceRequest(HttpRequest request, CloudState state, string route, string code)
    {
        lock (state.Gate)
        {
            state.LicenceRequests.Add(new JsonObject
            {
                ["Route"] = route,
                ["License_Code"] = request.Headers["X-License-Code"].ToString(),
                ["Device_Token"] = request.Headers["X-Device-Token"].ToString(),
                ["Answer"] = code,
                ["Received_At_Utc"] = DateTime.UtcNow,
            });
        }
    }

    // POST Licencing/ActivateLicence (X-License-Code, X-Device-Token): always refused.
    private static IResult ActivateLicence(HttpRequest request, CloudState state)
    {
        string code = request.Headers["X-License-Code"].ToString(), device = request.Headers["X-Device-Token"].ToString();
        RecordLicenceRequest(request, state, "ActivateLicence", "Refused");
        string why = string.IsNullOrWhiteSpace(code) ? "No licence code was sent."
            : string.IsNullOrWhiteSpace(device) ? "No device token was sent."
            : $"Licence code '{code}' cannot be activated on device '{device}': this licence server activates no licence.";
        return Problem(403, "Refused", why);
    }

    // GET Licencing/CheckLicenceStatus (X-License-Code, X-Device-Token): no licence is ever active.
    private static IResult CheckLicenceStatus(HttpRequest request, CloudState state)
    {
        string code = request.Headers["X-License-Code"].ToString(), device = request.Headers["X-Device-Token"].ToString();
        RecordLicenceRequest(request, state, "CheckLicenceStatus", "Invalid");
        string why = string.IsNullOrWhiteSpace(code) ? "No licence code was sent."
            : string.IsNullOrWhiteSpace(device) ? "No device token was sent."
            : $"No active licence was found for licence code '{code}' on device '{device}'.";
        return Problem(403, "Invalid", why);
    }
}
