/*
 * Runs the LocalAPI through the shared fixture and checks, over HTTP, its API key gate, its
 * Swagger document, the /status report, the proxy to the cloud service configured under
 * CloudServices, the hub connection with its pulse runs, and the self-update download. Each test
 * uses either the fixture's keyed Client or a fresh client from the same Factory that sends no
 * key. The cloud side is reached with a separate HttpClient at the configured base URL or at its
 * origin. Several tests poll /status every 500 ms because the connection, the pulse results and
 * the update check happen in the background after start.
 */
using System.Net;
using System.Text.Json;
using Jasmine.Tests.OrdersAndKds;
using JasmineLocalAPI.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jasmine.Tests.LocalApi;

/// <summary>
/// P1, P2, P24, P25, P26: the program starts with its key gate, /status, the cloud hub proxy and the
/// Cloud Bridge and the self-update check, against the stand-ins.
/// </summary>
[Collection(LocalApiCollection.Name)]
public class LocalApiStartTests
{
    private readonly LocalApiFixture _api;

    public LocalApiStartTests(LocalApiFixture api) => _api = api;

    private string CloudBaseUrl => _api.Configuration["CloudServices:BaseUrl"]!;
    /// <summary>
    /// Keeps only the scheme, host and port of the base URL, because the /standin/... and
    /// /downloads/... endpoints read below sit at the origin root whatever path BaseUrl carries.
    /// </summary>
    private string OutsideOrigin => new Uri(CloudBaseUrl).GetLeftPart(UriPartial.Authority);

    [Fact]
    public async Task KeyGate_RefusesMissingUnknownAndInactiveKeys_AndLetsExemptPathsThrough()
    {
        // Made by the same Factory but without the X-Api-Key header that the fixture adds to its
        // Client.
        using var anonymous = _api.Factory.CreateClient();
        const string guarded = "/api/v1/GeneralUtilities/GetServerTime";

        var missing = await anonymous.GetAsync(guarded);
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Equal("API Key was not provided.", await missing.Content.ReadAsStringAsync());

        var unknown = new HttpRequestMessage(HttpMethod.Get, guarded);
        unknown.Headers.Add("X-Api-Key", "not-a-key-of-this-outlet");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(unknown)).StatusCode);

        // Needs appsettings to hold at least one key with IsActive false, or First throws. A key
        // with no IsActive entry counts as active here, as it does in the fixture.
        var inactiveKey = _api.Configuration.GetSection("ApiKeys").GetChildren()
            .First(k => !k.GetValue("IsActive", true))["Key"];
        // The key goes in the api_key query parameter instead of the header. Getting the
        // deactivated message rather than the missing-key one shows the gate reads the key from
        // there.
        var inactive = await anonymous.GetAsync(guarded + "?api_key=" + inactiveKey);
        Assert.Equal(HttpStatusCode.Unauthorized, inactive.StatusCode);
        Assert.Equal("This API key has been deactivated.", await inactive.Content.ReadAsStringAsync());

        // GetApiStatus and /status answer without any key, while the guarded route that failed
        // above succeeds with the fixture's key.
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/api/v1/GeneralUtilities/GetApiStatus")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _api.Client.GetAsync(guarded)).StatusCode);
    }

    [Fact]
    public async Task Swagger_ListsTheRoutesOfEveryController()
    {
        using var anonymous = _api.Factory.CreateClient();
        var document = await anonymous.GetAsync("/swagger/v1/swagger.json");
        Assert.Equal(HttpStatusCode.OK, document.StatusCode);

        using var json = JsonDocument.Parse(await document.Content.ReadAsStringAsync());
        // Collects the route templates under paths. One exact template and one prefix for each of
        // the other controllers is enough to show their routes were picked up.
        var paths = json.RootElement.GetProperty("paths").EnumerateObject().Select(p => p.Name).ToList();
        Assert.Contains("/api/v1/DeliverectOrders/{masterId}/close-order", paths);
        Assert.Contains(paths, p => p.StartsWith("/api/v1/KDS/"));
        Assert.Contains(paths, p => p.StartsWith("/api/v1/MenuManagement/"));
    }

    [Fact]
    public async Task Status_ReportsTheDatabaseAsGeneralUtilitiesSeesIt()
    {
        using var status = JsonDocument.Parse(await _api.Client.GetStringAsync("/status"));
        var db = status.RootElement.GetProperty("databaseConnection");
        // The error property becomes the failure message, so a failed connection shows why.
        Assert.True(db.GetProperty("connected").GetBoolean(), db.GetProperty("error").ToString());

        using var health = JsonDocument.Parse(await _api.Client.GetStringAsync("/api/v1/GeneralUtilities/GetServerHealth"));
        Assert.Equal("Connected", health.RootElement.GetProperty("Database").GetString());
        Assert.False(string.IsNullOrEmpty(health.RootElement.GetProperty("DatabaseName").GetString()));
    }

    [Fact]
    public async Task HubProxy_ForwardsWithTheCloudKey()
    {
        using var cloud = new HttpClient();
        var direct = "RestaurantSettings/GetDeliveryCompanies?Restaurant_ID=1";

        // The expected body comes from calling the cloud directly with CloudServices:ApiKey. The
        // fixture's Client sends only the LocalAPI key, so matching this text shows both proxy
        // routes add the cloud key themselves.
        var keyed = new HttpRequestMessage(HttpMethod.Get, CloudBaseUrl + direct);
        keyed.Headers.Add("X-Api-Key", _api.Configuration["CloudServices:ApiKey"]);
        var expected = await (await cloud.SendAsync(keyed)).Content.ReadAsStringAsync();

        var named = await _api.Client.GetAsync("/api/v1/JRMSCloudServicesHub/GetDeliveryCompanies?Restaurant_ID=1");
        Assert.Equal(HttpStatusCode.OK, named.StatusCode);
        Assert.Equal(expected, await named.Content.ReadAsStringAsync());

        // The cloud-relative path and query follow Forward/, so this must reach the same endpoint
        // as the named route above.
        var forwarded = await _api.Client.GetAsync("/api/v1/JRMSCloudServicesHub/Forward/" + direct);
        Assert.Equal(HttpStatusCode.OK, forwarded.StatusCode);
        Assert.Equal(expected, await forwarded.Content.ReadAsStringAsync());

        // A multipart form goes on with its boundary.
        var pulseId = Guid.NewGuid().ToString("N");
        // A fresh id makes this pulse recognisable in the cloud's /standin/cloud/pulses list. That
        // list is then read directly at the origin to confirm the form arrived.
        using var form = new MultipartFormDataContent { { new StringContent(pulseId), "Pulse_ID" }, { new StringContent("{}"), "Pulse_Data" } };
        var posted = await _api.Client.PostAsync("/api/v1/JRMSCloudServicesHub/Forward/Pulses/ReceivePulse", form);
        Assert.True(posted.StatusCode == HttpStatusCode.OK, await posted.Content.ReadAsStringAsync());
        Assert.Contains(pulseId, await cloud.GetStringAsync(OutsideOrigin + "/standin/cloud/pulses"));
    }

    [Fact]
    public async Task Bridge_ConnectsWithTheCloudKey_AndRunsThePulseTheCloudAsksFor()
    {
        JsonElement bridge = default;
        // Polls up to 40 times, 500 ms apart (about 20 seconds), for the background connection.
        // Clone keeps the element usable after each pass disposes its JsonDocument.
        for (int i = 0; i < 40; i++)
        {
            using var status = JsonDocument.Parse(await _api.Client.GetStringAsync("/status"));
            bridge = status.RootElement.GetProperty("cloudNotifications").Clone();
            if (bridge.GetProperty("state").GetString() == "Connected") break;
            await Task.Delay(500);
        }
        Assert.Equal("Connected", bridge.GetProperty("state").GetString());

        using var outside = new HttpClient { BaseAddress = new Uri(OutsideOrigin) };
        var connections = await outside.GetStringAsync("/standin/hub/connections");
        // The hub's own connection list must hold the id the bridge reports, tying the reported
        // state to a real connection.
        Assert.Contains(bridge.GetProperty("connectionId").GetString()!, connections);

        // Records the number of pulse requests seen so far, so the loop below only accepts a
        // result produced after this request.
        int before = bridge.GetProperty("pulseRequests").GetInt32();
        (await outside.PostAsync("/standin/hub/request-pulse", null)).EnsureSuccessStatusCode();
        string? result = null;
        // Polls up to 60 times (about 30 seconds). A result counts only once the request counter
        // has risen and lastPulseResult is a string rather than null.
        for (int i = 0; i < 60 && result == null; i++)
        {
            await Task.Delay(500);
            using var status = JsonDocument.Parse(await _api.Client.GetStringAsync("/status"));
            var now = status.RootElement.GetProperty("cloudNotifications");
            if (now.GetProperty("pulseRequests").GetInt32() > before && now.GetProperty("lastPulseResult").ValueKind == JsonValueKind.String)
                result = now.GetProperty("lastPulseResult").GetString();
        }
        Assert.StartsWith("OK: ", result);
        // The text after the OK prefix must appear in the cloud's pulse list, which links the
        // reported result to a pulse the cloud received.
        Assert.Contains(result!["OK: ".Length..], await outside.GetStringAsync("/standin/cloud/pulses"));

        // A dine-in order open for 45 minutes counts among the pending orders and sets their age.
        var floor = await PosFloor.SetUpAsync(_api);
        var dineIn = await floor.OpenOrderAsync(floor.JuiceLine(1));
        // Open_DateTime is moved 45 minutes back in SQL, so the age check needs no wait.
        await floor.SqlAsync("UPDATE OrdersMaster SET Open_DateTime = DATEADD(MINUTE, -45, GETDATE()) WHERE Master_ID = @M", ("@M", dineIn.Master_ID));
        // The finally block closes the order even when the assertion fails, so it does not stay
        // among the pending orders that later pulses and other tests see.
        try
        {
            // Builds the pulse directly through the registered PulseReportBuilderService for the
            // test floor's customer, restaurant and outlet. The >= allows for other open orders
            // that are older.
            var (_, _, _, pulseJson) = await _api.Factory.Services.GetRequiredService<PulseReportBuilderService>()
                .BuildPulseJsonAsync(PosFloor.Customer, PosFloor.Restaurant, PosFloor.Outlet);
            Assert.True(JsonDocument.Parse(pulseJson).RootElement.GetProperty("snapshot").GetProperty("pending_orders").GetProperty("oldest_active_minutes").GetInt32() >= 45, pulseJson);
        }
        finally { await floor.SqlAsync("UPDATE OrdersMaster SET Financial_Status = 'Closed' WHERE Master_ID = @M", ("@M", dineIn.Master_ID)); }
    }

    [Theory]
    [InlineData("not-a-key-of-the-cloud", "Stopped401")]
    [InlineData("standin-suspended-key-1001-1-2", "Suspended403")]
    public async Task Bridge_StopsWhenTheCloudRefusesTheKey(string key, string expectedState)
    {
        // Builds a separate bridge with only the cloud base URL and the given key, outside the
        // host, so the fixture's own bridge keeps its connection.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CloudServices:BaseUrl"] = CloudBaseUrl,
            ["CloudServices:ApiKey"] = key
        }).Build();
        using var bridge = new OutletHubClientService(NullLogger<OutletHubClientService>.Instance,
            _api.Factory.Services.GetRequiredService<PulseReportBuilderService>(), settings);

        await bridge.StartAsync(CancellationToken.None);
        // The bridge's background task must end on its own after the refusal. Otherwise WaitAsync
        // throws TimeoutException after 20 seconds and the test fails. ExecuteTask is nullable on
        // BackgroundService, hence the fallback.
        await (bridge.ExecuteTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(20));

        // A wrong key gives Stopped401 and a suspended key gives Suspended403, as the two data
        // rows pair them.
        Assert.Equal(expectedState, bridge.GetBridgeState());
    }

    [Fact]
    public async Task SelfUpdate_ChecksTheCloudVersion_AndDownloadsTheNewerBuild()
    {
        // The check runs once, 30 s after the program starts; the cloud's minimum is above this build.
        JsonElement updates = default;
        // Polls up to 120 times (about 60 seconds), which covers the 30 s delay. It stops at the
        // first status other than Idle or Downloading, so a failure state is reported by the
        // assertion below instead of being waited out.
        for (int i = 0; i < 120; i++)
        {
            using var status = JsonDocument.Parse(await _api.Client.GetStringAsync("/status"));
            updates = status.RootElement.GetProperty("updates").Clone();
            if (updates.GetProperty("status").GetString() is not ("Idle" or "Downloading")) break;
            await Task.Delay(500);
        }
        Assert.Equal("ReadyToInstall", updates.GetProperty("status").GetString());
        Assert.True(updates.GetProperty("forceUpdate").GetBoolean());
        var file = updates.GetProperty("downloadedFile").GetString()!;
        using var outside = new HttpClient { BaseAddress = new Uri(OutsideOrigin) };
        // The fixture wrote other text under this file name in Updates. Byte equality with the
        // published file therefore fails if the check kept that file instead of downloading the
        // new build.
        var published = await outside.GetByteArrayAsync("/downloads/" + Path.GetFileName(file));
        Assert.Equal(published, await File.ReadAllBytesAsync(file));
    }
}
