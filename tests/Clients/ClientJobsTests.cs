using System.Text;
using System.Text.Json;
using Jasmine.Deliverect.Core.DTOs;
using Jasmine.Deliverect.Core.Extensions;
using Jasmine.Outlet.Core.Services;
using Jasmine.Tests.LocalApi;
using Jasmine.Tests.OrdersAndKds;
using OutletExample;

namespace Jasmine.Tests.Clients;

/// <summary>
/// L4 to L7 and L9: the outlet libraries' jobs through JasmineLocalApiClient, configured from the
/// example's settings store, against the LocalAPI and the stand-ins.
/// </summary>
[Collection(LocalApiCollection.Name)]
public class ClientJobsTests
{
    private readonly LocalApiFixture _api;

    public ClientJobsTests(LocalApiFixture api) => _api = api;

    private InMemoryOutletSettings NewSettings(string? apiKey = null) => new() { ApiKey = apiKey ?? _api.ApiKey };

    private JasmineLocalApiClient NewClient(IOutletClientSettings settings)
    {
        var client = new JasmineLocalApiClient(_api.Factory.CreateClient());
        settings.ConfigureApiClient(client);
        return client;
    }

    [Fact]
    public async Task L4_client_sends_its_key_and_reads_the_refusal_text()
    {
        var answer = await NewClient(NewSettings()).CheckApplicationVersionAsync("Jasmine KDS", "3.4.1");
        Assert.Equal("OK", answer!.Code);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => NewClient(NewSettings("not-a-key-of-this-outlet")).CheckApplicationVersionAsync("Jasmine KDS", "3.4.1"));
        Assert.Equal("HTTP 401: Invalid API Key.", refused.Message);
    }

    [Fact]
    public async Task L5_activation_is_refused_and_the_licence_stays_invalid()
    {
        var settings = NewSettings();
        var licences = new OutletLicenceManager(NewClient(settings), settings);
        var code = "L5-" + Guid.NewGuid().ToString("N")[..12];

        var (status, message) = await licences.ActivateLicenceAsync(code);
        Assert.Equal("Refused", status);
        Assert.Contains(code, message);
        Assert.True(settings.IsFirstRun);
        Assert.Equal((0L, ""), (settings.OutletId, settings.LicenceCode));

        // A code kept from before is checked with the licence server, which calls it invalid.
        settings.LicenceCode = code;
        settings.LicenceStatus = "Expired";
        var (legal, _) = await licences.CheckLicenceAsync();
        Assert.Equal(("Invalid", "Invalid"), (legal, settings.LicenceStatus));
        Assert.Contains(code, settings.LicenceMessage);

        using var outside = new HttpClient();
        var received = await outside.GetStringAsync(new Uri(new Uri(_api.Configuration["CloudServices:BaseUrl"]!), "/standin/cloud/licence-requests"));
        Assert.Contains(settings.DeviceToken, received);
    }

    [Fact]
    public async Task L6_an_older_build_is_offered_the_installer_and_downloads_it()
    {
        var updates = new AppUpdateService(NewClient(NewSettings()));
        var check = await updates.CheckForUpdateAsync("Jasmine KDS", "3.0.0");
        Assert.Equal((AppUpdateStatus.OptionalUpdateAvailable, "3.4.1", true), (check.Status, check.ServerVersion, check.IsDirectInstaller));

        var folder = Path.Combine(Path.GetTempPath(), "l6-" + Guid.NewGuid().ToString("N"));
        var (ok, path, error) = await updates.DownloadInstallerAsync(check.DownloadUrl!, folder, "setup.exe");
        Assert.True(ok, error);
        Assert.Equal("JasmineKDS_Setup_3.4.1.exe", Path.GetFileName(path));
        Assert.Contains("Jasmine KDS version 3.4.1", File.ReadAllText(path!));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("Jasmine KDS", "2.9", AppUpdateStatus.MandatoryUpdateAvailable)]
    [InlineData("Jasmine KDS", "3.4.1", AppUpdateStatus.UpToDate)]
    [InlineData("No Such App", "1.0", AppUpdateStatus.RecordNotFound)]
    public async Task L6_the_cloud_answer_sets_the_update_status(string appId, string version, AppUpdateStatus expected)
    {
        var check = await new AppUpdateService(NewClient(NewSettings())).CheckForUpdateAsync(appId, version);
        Assert.Equal(expected, check.Status);
    }

    [Fact]
    public async Task L7_board_refresh_shows_the_station_orders_and_the_poll_counts_a_new_one()
    {
        var floor = await PosFloor.SetUpAsync(_api);
        var first = await floor.OpenOrderAsync(floor.BurgerLine(2), floor.JuiceLine(1));
        var kds = new KdsWorkspaceService(NewClient(NewSettings()));

        var (ok, error, slots) = await kds.RefreshKdsBoardAsync(floor.Grill);
        Assert.True(ok, error);
        var slot = Assert.Single(slots, s => s.IsVisible);
        Assert.Equal(first.Master_ID, slot.Master!.Master_ID);
        Assert.Equal(["2 Burger"], slot.Items.Select(i => $"{i.FormattedQty} {i.Displayed_Name_PL}"));

        await floor.OpenOrderAsync(floor.BurgerLine(1));
        Assert.Equal((true, 2, 1, true), await kds.CheckForNewOrdersAsync(floor.Grill));
    }

    [Fact]
    public async Task L9_the_pos_readies_deliverect_then_lists_and_reads_an_incoming_order()
    {
        var client = NewClient(NewSettings());
        Assert.True((await client.EnsureDeliverectSchemaAsync()).ok);
        var (updated, message, saved) = await client.UpdateDeliverectSettingsAsync(
            new DeliverectSettingsUpdateModel { IsEnabled = true, EnableHmacValidation = false, Auto_Accept = false });
        Assert.True(updated, message);
        Assert.Equal((true, false, false), (saved!.IsEnabled, saved.EnableHmacValidation, saved.Auto_Accept));
        var diagnostics = await client.GetDeliverectDiagnosticsAsync();
        Assert.Equal((JasmineLocalAPI.Helpers.AppConfig.Outlet_ID, "Staging", true, Environment.MachineName),
            (diagnostics!.Outlet_ID, diagnostics.Environment, diagnostics.IsDatabaseHealthy, diagnostics.MachineName));

        // Deliverect posts an order to the webhook.
        var id = "l9-" + Guid.NewGuid().ToString("N")[..20];
        var order = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["_id"] = id, ["account"] = "64f1a0c2e4b0a1b2c3d40001", ["location"] = "64f1a0c2e4b0a1b2c3d4a001",
            ["channelOrderId"] = "CH-" + id, ["channelOrderDisplayId"] = "L9-" + id[3..9], ["channel"] = 7, ["status"] = 10,
            ["orderType"] = 2, ["decimalDigits"] = 2, ["orderIsAlreadyPaid"] = true, ["payment"] = new { amount = 1200, due = 0, type = 0 },
            ["customer"] = new { name = "Lina", phoneNumber = "+97455501234" },
            ["items"] = new[] { new { plu = "9901", name = "Falafel Wrap", price = 600, quantity = 2 } },
        });
        using var deliverect = _api.Factory.CreateClient();
        var intake = await deliverect.PostAsync("/api/v1/DeliverectOrders/webhook", new StringContent(order, Encoding.UTF8, "application/json"));
        var masterId = JsonDocument.Parse(await intake.Content.ReadAsStringAsync()).RootElement.GetProperty("master_id").GetInt64();

        var onBoard = Assert.Single(await client.GetActiveDeliverectOrdersAsync(), o => o.Master_ID == masterId);
        Assert.Equal("L9-" + id[3..9], onBoard.DisplayOrderId);
        // A fee whose amount is text counts zero; the other fees stay.
        onBoard.Extra_Fees_Json = """{"fees":[{"feeNamePL":"Service","amountIncludingVat":"2.5"},{"feeNamePL":"Bag","amountIncludingVat":1.5}]}""";
        Assert.Equal(new[] { 0m, 1.5m }, onBoard.GetExtraFeeLines().Select(l => l.AmountIncludingVat));
        var details = await client.GetDeliverectOrderDetailsAsync(masterId);
        Assert.Equal(2m, details!.Items.Where(i => i.Displayed_Name_PL == "Falafel Wrap").Sum(i => i.Item_Qty));

        // The hub's credit customers (the cloud's records) read as settlement accounts.
        var credit = await client.GetCreditCustomersAsync();
        Assert.Contains(credit, a => a.AccountId > 0 && a.AccountName == "Al Noor Trading");
    }
}
