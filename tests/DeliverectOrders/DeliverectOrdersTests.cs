/*
 * Drives the Deliverect integration end to end through the local API's HTTP routes, acting both as
 * Deliverect (signed webhooks and table-bill calls) and as staff (order actions, board, closing).
 * Results are checked three ways: through API responses, with direct SQL against the POS database,
 * and by reading back what the outside Deliverect endpoint received. Each test first writes
 * DeliverectSettings through SettingsAsync, which also decides whether IntakeAsync signs its
 * webhook bodies. Seeding runs once per process. The notification worker is kept stopped except
 * inside RunWorkerAsync or an explicit start, so queued status updates go out only when a test
 * lets them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jasmine.Tests.LocalApi;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.Helpers.Deliverect;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Jasmine.Tests.DeliverectOrders;

/// <summary>
/// P13-P17 and P27: Deliverect orders as Deliverect sends them (webhook, HMAC) and as the operator
/// works them (lifecycle, board, settlement, pay at table), with the statuses the Deliverect
/// stand-in received and the queue DeliverectNotificationWorker sends.
/// </summary>
[Collection(LocalApiCollection.Name)]
public class DeliverectOrdersTests
{
    /// <summary>
    /// Webhook secret that SettingsAsync writes into the settings row and Sign uses as the HMAC
    /// key, so signed requests match whenever validation is on.
    /// </summary>
    private const string Secret = "h12-webhook-secret";
    private const string MappedLink = "h12-link-mapped";
    /// <summary>
    /// These ids match rows SeedAsync inserts: company 1201 is tied to channel 9120 and the mapped
    /// link, 1202 has no channel, 10301912 is the card account and 9120 is the table named H12-T1.
    /// </summary>
    private const long MappedCompany = 1201, PickedCompany = 1202, CardAccount = 10301912, TableId = 9120;

    /// <summary>
    /// Shared fixture of the test collection; its Client carries the outlet's API key, while
    /// Factory.CreateClient() gives bare clients that play the Deliverect side.
    /// </summary>
    private readonly LocalApiFixture _api;
    /// <summary>
    /// Set by each SettingsAsync call and read by IntakeAsync; xUnit builds a new instance per
    /// test, so it starts false in every test.
    /// </summary>
    private bool _hmac;

    public DeliverectOrdersTests(LocalApiFixture api)
    {
        _api = api;
        // xUnit calls the constructor once per test, and the Lazy makes every call share one
        // seeding task. Blocking on it here ensures the seed rows exist before any test body runs.
        SeedOnce.Value.GetAwaiter().GetResult();
        // Stops the hosted notification worker so that queued updates stay in the queue until a
        // test runs the worker on purpose; P14 relies on this to see the Pending refusal.
        Worker.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Lazy&lt;Task&gt; starts SeedAsync on first access only, so later test instances await the
    /// same finished task.
    /// </summary>
    private static readonly Lazy<Task> SeedOnce = new(SeedAsync);

    // ─── Jobs ────────────────────────────────────────────────────────────

    [Fact]
    public async Task P13_Webhook_ChecksHmac_StoresOrder_AutoAccepts_AndAcknowledgesReplay()
    {
        // The row as it stands is what ensure-schema takes in, over the settings read before it.
        await SettingsAsync(autoAccept: false);
        // Turns HMAC validation on, so only correctly signed bodies pass from here on, and
        // auto-accept on, so intake moves the order forward without a staff action.
        await SettingsAsync(autoAccept: true, hmac: true, autoPrint: true, viaEnsureSchema: true);
        string id = NewId(), body = OrderJson(id, paid: false);
        using var deliverect = _api.Factory.CreateClient();

        // Three refusals: no signature header, a signature made with a different key, and a value
        // that is not hex.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendWebhookAsync(deliverect, body, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendWebhookAsync(deliverect, body, Sign(body, "other-secret"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendWebhookAsync(deliverect, body, "not-hex")).StatusCode);
        // ScalarAsync maps DBNull and a missing row to null, so this proves none of the refused
        // posts created an order.
        Assert.Null(await ScalarAsync("SELECT Master_ID FROM OrdersMaster WHERE Integrator_Order_ID = @Id", ("@Id", id)));

        long masterId = await IntakeAsync(body);
        // With auto-accept on, exactly 20 then 50 are expected at the outside endpoint once it
        // holds at least two statuses.
        Assert.Equal(new[] { 20, 50 }, await StatusesAsync(id, 2));
        // The outside endpoint can hold 50 before the local tracker commits it, so the test waits
        // for the local row before reading details.
        await TrackedAsync(masterId, 50);

        var details = await DetailsAsync(masterId);
        var master = details.GetProperty("master");
        Assert.Equal("Under Preparation", master.GetProperty("Kitchen_Status").GetString());
        Assert.Equal("12 Palm Street", master.GetProperty("Address_Street").GetString());
        var items = details.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(3, items.Count);
        // Sub-item names are joined with '#'. Cheese is found by name even though its plu carries
        // the MOD_ prefix.
        Assert.Equal("Cheese#Bacon", items[0].GetProperty("AddOns_Names_PL").GetString());
        // The price is given in cents with decimalDigits 2: Burger 400 plus Cheese 50 plus Bacon
        // 50 is 500, which gives 5.00.
        Assert.Equal(5.00m, items[0].GetProperty("Item_Price").GetDecimal());
        Assert.All(items, i => Assert.True(i.GetProperty("isSent").GetBoolean()));
        // The local tracker holds 10 as well, although the outside endpoint was only expected to
        // receive 20 and 50.
        Assert.Equal(new[] { 10, 20, 50 }, Tracker(details).Select(t => t.GetProperty("NewStatus").GetInt32()));

        var replay = await Json(await SendWebhookAsync(deliverect, body, Sign(body, Secret)));
        Assert.Equal(masterId, replay.GetProperty("master_id").GetInt64());
        Assert.StartsWith("Order already processed", replay.GetProperty("message").GetString());
        Assert.Equal(1L, Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM OrdersMaster WHERE Integrator_Order_ID = @Id", ("@Id", id))));

        // Two deliveries of one new order at once: the registration lock lets one create it.
        string twinId = NewId(), twin = OrderJson(twinId, paid: false);
        // Each delivery uses its own client so the two requests are truly concurrent. Both must
        // return the same master id and leave a single row.
        var twins = await Task.WhenAll(SendWebhookAsync(deliverect, twin, Sign(twin, Secret)), SendWebhookAsync(_api.Factory.CreateClient(), twin, Sign(twin, Secret)));
        var ids = await Task.WhenAll(twins.Select(async r => (await Json(r)).GetProperty("master_id").GetInt64()));
        Assert.Equal(ids[0], ids[1]);
        Assert.Equal(1L, Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM OrdersMaster WHERE Integrator_Order_ID = @Id", ("@Id", twinId))));
    }

    [Fact]
    public async Task P14_Lifecycle_EachStepReachesDeliverect_AndOutOfOrderStepsAreRefused()
    {
        // With auto-accept off the order waits for staff, and its first update is queued for the
        // worker instead of being sent at intake.
        await SettingsAsync(autoAccept: false);
        string id = NewId();
        long masterId = await IntakeAsync(OrderJson(id, paid: false));

        // The queued "received" update must go out before staff can move the order.
        Assert.Equal("Pending", await ActionAsync(masterId, "accept", HttpStatusCode.Conflict));
        // Sends the queued update, then stops the worker; after this the accept below is allowed.
        await RunWorkerAsync(id, 1);

        // ready and finalize are refused with InvalidState before the order has been accepted.
        Assert.Equal("InvalidState", await ActionAsync(masterId, "ready", HttpStatusCode.Conflict));
        Assert.Equal("InvalidState", await ActionAsync(masterId, "finalize", HttpStatusCode.Conflict));
        Assert.Equal("Success", await ActionAsync(masterId, "accept"));
        // A second accept also answers Success, so repeating an accept is not an error.
        Assert.Equal("Success", await ActionAsync(masterId, "accept"));
        // Once the order is accepted, reject is refused.
        Assert.Equal("InvalidState", await ActionAsync(masterId, "reject?reason=Late", HttpStatusCode.Conflict));
        Assert.Equal("Success", await ActionAsync(masterId, "send-to-kitchen"));

        var prep = await Json(await _api.Client.PostAsync($"/api/v1/DeliverectOrders/{masterId}/prep-time?minutes=20", null));
        Assert.True(prep.GetProperty("success").GetBoolean());
        // The posted name " Sami " is stored and returned trimmed.
        var driver = await _api.Client.PostAsJsonAsync($"/api/v1/DeliverectOrders/{masterId}/assign-driver", new { driverName = " Sami " });
        Assert.Equal("Sami", (await Json(driver)).GetProperty("driverName").GetString());
        Assert.Equal("Success", await ActionAsync(masterId, "ready"));
        Assert.Equal("Success", await ActionAsync(masterId, "finalize"));

        var standIn = await StandInOrderAsync(id);
        // The outside endpoint receives five statuses in this order, from the queued first update
        // through finalize.
        Assert.Equal(new[] { 10, 20, 50, 70, 90 }, standIn.GetProperty("statuses").EnumerateArray().Select(s => s.GetProperty("status").GetInt32()));
        Assert.Equal(20, standIn.GetProperty("preparationTimes")[0].GetProperty("minutes").GetInt32());
        var details = await DetailsAsync(masterId);
        Assert.Equal("Finalized", details.GetProperty("master").GetProperty("Kitchen_Status").GetString());
        Assert.Equal("Sami", details.GetProperty("master").GetProperty("Driver_Name").GetString());
        Assert.All(details.GetProperty("items").EnumerateArray(), i => Assert.True(i.GetProperty("isSent").GetBoolean()));
        // The local tracker holds seven rows against the five sent, including 50 twice and an 80
        // that never reaches the outside endpoint.
        Assert.Equal(new[] { 10, 20, 50, 50, 80, 70, 90 }, Tracker(details).Select(t => t.GetProperty("NewStatus").GetInt32()));
    }

    [Fact]
    public async Task P13_P14_ChannelCancellation_AndStaffRejection_CloseTheOrderAndReachDeliverect()
    {
        // Auto-accept off gives both orders a queued first update, which must be sent before any
        // staff action.
        await SettingsAsync(autoAccept: false);
        string cancelledId = NewId(), rejectedId = NewId();
        string cancelledBody = OrderJson(cancelledId, paid: false);
        long cancelled = await IntakeAsync(cancelledBody), rejected = await IntakeAsync(OrderJson(rejectedId, paid: false));
        await RunWorkerAsync(rejectedId, 1);
        // Only waits for the cancelled order's first status to arrive; the returned array is not
        // checked.
        await StatusesAsync(cancelledId, 1);
        Assert.Equal("Success", await ActionAsync(cancelled, "accept"));
        Assert.Equal("Success", await ActionAsync(cancelled, "send-to-kitchen"));

        // The URL-encoded reason is decoded on the way in and reaches the outside endpoint as "Out
        // of stock" next to status 110.
        var reject = await Json(await _api.Client.PostAsync($"/api/v1/DeliverectOrders/{rejected}/reject?reason=Out%20of%20stock", null));
        Assert.True(reject.GetProperty("localOrderCancelled").GetBoolean());
        var rejection = (await StandInOrderAsync(rejectedId)).GetProperty("statuses")[1];
        Assert.Equal((110, "Out of stock"), (rejection.GetProperty("status").GetInt32(), rejection.GetProperty("reason").GetString()));

        // The same body with its status changed to 100 plays Deliverect's cancellation. HMAC is
        // off in this test, so it goes unsigned.
        var cancel = await Json(await SendWebhookAsync(_api.Factory.CreateClient(), cancelledBody.Replace("\"status\":10", "\"status\":100"), null));
        Assert.Equal("Order cancelled locally.", cancel.GetProperty("message").GetString());
        // After this the outside endpoint holds the three earlier statuses plus 110 for the
        // cancellation.
        await RunWorkerAsync(cancelledId, 4);
        Assert.Equal(new[] { 10, 20, 50, 110 }, await StatusesAsync(cancelledId, 4));
        // Because the order had been sent to the kitchen, its lines land in AfterKitchenVoids,
        // named with their sub-items joined by " + ".
        Assert.Equal("Burger + Cheese + Bacon", await ScalarAsync("SELECT MIN(Item_Name) FROM AfterKitchenVoids WHERE Master_ID = @M", ("@M", cancelled)));

        foreach (var masterId in new[] { cancelled, rejected })
        {
            // history=true is passed so details are still returned after the order has been
            // closed.
            var master = (await DetailsAsync(masterId, "?history=true")).GetProperty("master");
            Assert.Equal(("Closed", "Forced Closed", 0m), (master.GetProperty("Financial_Status").GetString(),
                master.GetProperty("Kitchen_Status").GetString(), master.GetProperty("Value_Net").GetDecimal()));
            // Zero non-voided detail rows means every line of both closed orders was voided.
            Assert.Equal(0L, Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM OrdersDetails WHERE Master_ID = @M AND isVoided = 0", ("@M", masterId))));
        }
        // Finds the cancelled order by its local sequence (the master id) and expects the
        // cancelled outcome.
        var history = await Json(await _api.Client.GetAsync("/api/v1/DeliverectOrders/history?outcome=cancelled&referenceType=sequence&reference=" + cancelled));
        Assert.Equal("cancelled", history.GetProperty("Orders")[0].GetProperty("Outcome").GetString());
    }

    [Fact]
    public async Task P15_P16_Board_TipAndClose_WithSettlementAccountAndDeliveryCompany()
    {
        // Auto-accept on makes the order reach 20 and appear on the active board with no staff
        // action.
        await SettingsAsync(autoAccept: true);
        string id = NewId();
        long masterId = await IntakeAsync(OrderJson(id, paid: false));
        await TrackedAsync(masterId, 20);

        var active = await Json(await _api.Client.GetAsync("/api/v1/DeliverectOrders/active"));
        var onBoard = active.EnumerateArray().Single(o => o.GetProperty("Master_ID").GetInt64() == masterId);
        // The order was posted unpaid, so the board marks it as one the restaurant must collect.
        Assert.True(onBoard.GetProperty("Restaurant_Must_Collect").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await _api.Client.GetAsync($"/api/v1/DeliverectOrders/{masterId}/details?history=true&forPrint=true")).StatusCode);

        Assert.Contains((await Json(await _api.Client.GetAsync("/api/v1/DeliverectOrders/settlement-accounts?method=Card"))).EnumerateArray(),
            a => a.GetProperty("accountId").GetInt64() == CardAccount);
        Assert.Contains((await Json(await _api.Client.GetAsync("/api/v1/DeliverectOrders/delivery-companies"))).EnumerateArray(),
            c => c.GetProperty("Company_ID").GetInt64() == PickedCompany);

        // A tip of 1.5 is added on top of Value_Net, and the sum is the total the payments must
        // cover.
        var tip = await Json(await _api.Client.PutAsJsonAsync($"/api/v1/DeliverectOrders/{masterId}/tip", new { orderTips = 1.5m }));
        decimal total = tip.GetProperty("valueWithTips").GetDecimal();
        Assert.Equal(onBoard.GetProperty("Value_Net").GetDecimal() + 1.5m, total);

        var payment = new { accountId = CardAccount, paymentKind = "Card", accountName = "H12 Card", amount = total };
        // Closing is refused while the order has not been sent to the kitchen.
        var unsent = await _api.Client.PostAsJsonAsync($"/api/v1/DeliverectOrders/{masterId}/close-order", new { companyId = PickedCompany, payments = new[] { payment } });
        Assert.Equal(HttpStatusCode.BadRequest, unsent.StatusCode);
        Assert.Equal("Success", await ActionAsync(masterId, "send-to-kitchen"));
        // A payment 1 short of the total is refused. The with expression copies the anonymous
        // payment and changes only amount.
        var short_ = await _api.Client.PostAsJsonAsync($"/api/v1/DeliverectOrders/{masterId}/close-order", new { payments = new[] { payment with { amount = total - 1 } } });
        Assert.Equal(HttpStatusCode.BadRequest, short_.StatusCode);
        var closed = await Json(await _api.Client.PostAsJsonAsync($"/api/v1/DeliverectOrders/{masterId}/close-order", new { companyId = PickedCompany, payments = new[] { payment } }));
        Assert.Equal(total, closed.GetProperty("TotalPaid").GetDecimal());

        Assert.DoesNotContain((await Json(await _api.Client.GetAsync("/api/v1/DeliverectOrders/active"))).EnumerateArray(),
            o => o.GetProperty("Master_ID").GetInt64() == masterId);
        Assert.Equal(PickedCompany, Convert.ToInt64(await ScalarAsync("SELECT Company_ID FROM OrdersMaster WHERE Master_ID = @M", ("@M", masterId))));
        var forPrint = await DetailsAsync(masterId, "?history=true&forPrint=true");
        // The order was paid at closing, so Order_Is_Already_Paid stays false; that flag comes
        // from the platform payload.
        Assert.False(forPrint.GetProperty("master").GetProperty("Order_Is_Already_Paid").GetBoolean());
        Assert.Equal(CardAccount, forPrint.GetProperty("payments")[0].GetProperty("accountId").GetInt64());
        var history = await Json(await _api.Client.GetAsync($"/api/v1/DeliverectOrders/history?outcome=closed&referenceType=platform&reference={id}"));
        Assert.Equal((masterId, 1.5m), (history.GetProperty("Orders")[0].GetProperty("Master_ID").GetInt64(), history.GetProperty("Orders")[0].GetProperty("Order_Tips").GetDecimal()));

        // Custom dates bound the open date: an order opened on D is found on D though its working date is the day before.
        var opened = Convert.ToDateTime(await ScalarAsync("SELECT Open_DateTime FROM OrdersMaster WHERE Master_ID = @M", ("@M", masterId)));
        // Working_Date is moved one day before the open date, so finding the order on the open
        // date proves custom ranges filter on Open_DateTime.
        await ExecAsync("UPDATE OrdersMaster SET Working_Date = @W WHERE Master_ID = @M", ("@W", opened.Date.AddDays(-1)), ("@M", masterId));
        var onDay = await Json(await _api.Client.GetAsync($"/api/v1/DeliverectOrders/history?outcome=closed&dateMode=custom&from={opened:yyyy-MM-dd}&to={opened:yyyy-MM-dd}"));
        Assert.Contains(onDay.GetProperty("Orders").EnumerateArray(), o => o.GetProperty("Master_ID").GetInt64() == masterId);
        Assert.Equal(90, Tracker(forPrint).Last().GetProperty("NewStatus").GetInt32());
    }

    [Fact]
    public async Task P16_PrepaidAcceptance_SettlesToTheMappedCompany_OrAsksStaffToPickOne()
    {
        // Both orders arrive prepaid; one comes from a channel and link tied to a company, the
        // other from a channel and link tied to none.
        await SettingsAsync(autoAccept: true);
        string mappedId = NewId(), freeId = NewId();
        // Channel 9120 with link h12-link-mapped matches company 1201 from the seed, so acceptance
        // can settle at once.
        long mapped = await IntakeAsync(OrderJson(mappedId, paid: true, link: MappedLink, channel: 9120));
        long free = await IntakeAsync(OrderJson(freeId, paid: true, link: "h12-link-free", channel: 9121));
        await TrackedAsync(mapped, 20);

        var mappedPayment = (await DetailsAsync(mapped)).GetProperty("payments")[0];
        // The prepaid amount is booked to 1210912, the Receivables_Account seeded for company
        // 1201.
        Assert.Equal(("Mobile App Company", 1210912L), (mappedPayment.GetProperty("paymentKind").GetString(), mappedPayment.GetProperty("accountId").GetInt64()));
        Assert.Equal("Success", await ActionAsync(mapped, "send-to-kitchen"));
        // An empty payment list still closes the order, because the prepaid payment already covers
        // it.
        var closed = await Json(await _api.Client.PostAsJsonAsync($"/api/v1/DeliverectOrders/{mapped}/close-order", new { payments = Array.Empty<object>() }));
        Assert.Equal(mappedPayment.GetProperty("amount").GetDecimal(), closed.GetProperty("TotalPaid").GetDecimal());

        var waiting = (await DetailsAsync(free)).GetProperty("master");
        // With no company matched, auto-accept does not run: the order stays New and its channel
        // update is pending.
        Assert.Equal((true, "New", true), (waiting.GetProperty("Order_Is_Already_Paid").GetBoolean(),
            waiting.GetProperty("Kitchen_Status").GetString(), waiting.GetProperty("Channel_Update_Pending").GetBoolean()));
        await RunWorkerAsync(freeId, 1);
        // Accept without a company is refused with CompanyRequired; passing companyId 1202 lets it
        // through.
        Assert.Equal("CompanyRequired", await ActionAsync(free, "accept", HttpStatusCode.Conflict));
        Assert.Equal("Success", await ActionAsync(free, $"accept?companyId={PickedCompany}"));
        var picked = await DetailsAsync(free);
        // 1210913 is company 1202's seeded Receivables_Account, and the payment covers the whole
        // Value_Net.
        Assert.Equal(1210913L, picked.GetProperty("payments")[0].GetProperty("accountId").GetInt64());
        Assert.Equal(picked.GetProperty("master").GetProperty("Value_Net").GetDecimal(), picked.GetProperty("payments")[0].GetProperty("amount").GetDecimal());
        Assert.Equal(PickedCompany, Convert.ToInt64(await ScalarAsync("SELECT Company_ID FROM OrdersMaster WHERE Master_ID = @M", ("@M", free))));
    }

    [Fact]
    public async Task P17_PayAtTable_ListsTheBill_TakesPayments_AndTheTableIsClaimedOnce()
    {
        await SettingsAsync(autoAccept: true, hmac: true);
        // Frees the seeded table so the first order can claim it, even if an earlier run left it
        // occupied.
        await ExecAsync("UPDATE DinnerTables SET isOccupied = 0 WHERE DT_ID = @T", ("@T", TableId));
        // A table makes OrderJson send orderType 3. Both orders name the same table, so only the
        // first can take it.
        string id = NewId(), secondId = NewId(), second = OrderJson(secondId, paid: false, table: "H12-T1");
        long masterId = await IntakeAsync(OrderJson(id, paid: false, table: "H12-T1"));

        // HMAC is on, so this webhook must be signed. The table is already held, so the order is
        // refused with TableUnavailable and status 120 goes out.
        var taken = await Json(await SendWebhookAsync(_api.Factory.CreateClient(), second, Sign(second, Secret)));
        Assert.Equal("TableUnavailable", taken.GetProperty("error_code").GetString());
        Assert.Equal(new[] { 120 }, await StatusesAsync(secondId, 1));

        // Deliverect calls these with its signature and without the outlet's API key.
        using var deliverect = _api.Factory.CreateClient();
        var list = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/TableBills/deliverect/bills?tableId={TableId}");
        // A GET has no body, so the signature is computed over the empty string.
        list.Headers.Add("x-server-authorization-hmac-sha256", Sign("", Secret));
        var bill = (await Json(await deliverect.SendAsync(list)))[0];
        // The bill id is the outlet id and the master id joined with a hyphen, while payments
        // below send only the master id as billId.
        Assert.Equal($"{AppConfig.Outlet_ID}-{masterId}", bill.GetProperty("id").GetString());
        int due = bill.GetProperty("totalDue").GetInt32();

        // Only the customer, restaurant and outlet parameters are needed, and CommandAsync always
        // binds those. The value is read before any payment so the increment can be checked.
        long counter = Convert.ToInt64(await ScalarAsync("SELECT Counter_Value FROM OutletsCounters WHERE Counter_Kind = 'Payment_ID' AND Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O"));
        // Paying 1 more than totalDue is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await PayAsync(deliverect, $"{{\"billId\":\"{masterId}\",\"amount\":{due + 1}}}")).StatusCode);
        // After paying 500, the bill's totalDue drops by exactly 500 and the payment keeps its
        // name.
        var paid = await Json(await PayAsync(deliverect, $"{{\"billId\":\"{masterId}\",\"amount\":500,\"name\":\"Apple Pay\"}}"));
        Assert.Equal(due - 500, paid.GetProperty("totalDue").GetInt32());
        Assert.Equal("Apple Pay", paid.GetProperty("payments")[0].GetProperty("name").GetString());
        // The payment takes the next counter value and the counter row advances by one, so the ids
        // stay in step.
        Assert.Equal(counter + 1, Convert.ToInt64(await ScalarAsync("SELECT Payment_ID FROM OrdersPayments WHERE Master_ID = @M", ("@M", masterId))));
        Assert.Equal(counter + 1, Convert.ToInt64(await ScalarAsync("SELECT Counter_Value FROM OutletsCounters WHERE Counter_Kind = 'Payment_ID' AND Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O")));

        // Two payments of the whole balance at once: the bill takes one of them.
        string rest = $"{{\"billId\":\"{masterId}\",\"amount\":{due - 500}}}";
        // Both requests try to pay the remaining balance; sorting the codes with Order() puts 200
        // before 400, so exactly one must succeed.
        var racing = await Task.WhenAll(PayAsync(deliverect, rest), PayAsync(deliverect, rest));
        Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.BadRequest }, racing.Select(r => r.StatusCode).Order());
    }

    /// <summary>
    /// Posts a signed billPayments call, with the signature computed over the exact string that is
    /// sent.
    /// </summary>
    private static Task<HttpResponseMessage> PayAsync(HttpClient deliverect, string body)
    {
        // The body is sent as raw text so that the bytes the server hashes are the same bytes Sign
        // hashed.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/TableBills/deliverect/billPayments")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-server-authorization-hmac-sha256", Sign(body, Secret));
        return deliverect.SendAsync(request);
    }

    [Fact]
    public async Task P27_NotificationWorker_KeepsARefusedUpdateWithItsError_AndSendsItLater()
    {
        // A wrong client secret makes the worker's send fail; a 600 s heartbeat keeps it from
        // retrying soon unless the interval changes.
        await SettingsAsync(autoAccept: false, clientSecret: "wrong-secret", heartbeatSeconds: 600);
        string id = NewId();
        long masterId = await IntakeAsync(OrderJson(id, paid: false));
        // The queue mark is kept to the second: the worker's first round must find the row due.
        await UntilAsync(async () => Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM DeliverectOrdersTracker WHERE Deliverect_Order_ID = @Id AND Notify_After_Utc <= SYSUTCDATETIME()", ("@Id", id))) > 0);
        // The worker is started here directly instead of through RunWorkerAsync, because the test
        // must watch it fail before letting it succeed.
        await Worker.StartAsync(CancellationToken.None);
        try
        {
            // Waits for a tracker row whose error is a string, meaning the refused send was
            // recorded.
            await UntilAsync(async () => (await TrackerRowAsync(masterId, t => t.GetProperty("ChannelUpdateError").ValueKind == JsonValueKind.String)).ValueKind != JsonValueKind.Undefined);
            // Count 0 makes StatusesAsync return at once; the outside endpoint got nothing.
            Assert.Empty(await StatusesAsync(id, 0));
            // The failed update stays pending, so it is kept for a later round.
            Assert.True((await TrackerRowAsync(masterId, t => true)).GetProperty("ChannelUpdatePending").GetBoolean());

            // The worker now waits out 600 s; the interval the settings change to applies to that wait.
            await SettingsAsync(autoAccept: false);
            // Passes once the update has arrived and no queue mark is left for the order.
            await UntilAsync(SentAsync(id, 1));
        }
        finally
        {
            // Stopping in finally keeps a failed wait from leaving the worker running into later
            // tests.
            await Worker.StopAsync(CancellationToken.None);
        }
        var row = await TrackerRowAsync(masterId, t => true);
        // After the successful send, the pending flag is cleared and the stored error is reset to
        // null.
        Assert.False(row.GetProperty("ChannelUpdatePending").GetBoolean());
        Assert.Equal(JsonValueKind.Null, row.GetProperty("ChannelUpdateError").ValueKind);
    }

    // ─── Steps ───────────────────────────────────────────────────────────

    private static string NewId() => "h12-" + Guid.NewGuid().ToString("N")[..20];

    /// <summary>An order as Deliverect posts it: two items with sub-items, customer, address, amounts in cents.</summary>
    private static string OrderJson(string id, bool paid, string link = "h12-link-none", int channel = 9122, string? table = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["_id"] = id, ["account"] = "64f1a0c2e4b0a1b2c3d40001", ["location"] = "64f1a0c2e4b0a1b2c3d4a001",
            ["channelOrderId"] = "CH-" + id, ["channelOrderDisplayId"] = "D" + id[4..12], ["channel"] = channel, ["channelLink"] = link,
            ["status"] = 10, ["orderType"] = table == null ? 2 : 3, ["table"] = table, ["deliveryIsAsap"] = true, ["note"] = "No onions",
            ["decimalDigits"] = 2, ["orderIsAlreadyPaid"] = paid, ["deliveryCost"] = 200, ["tip"] = 0,
            ["payment"] = new { amount = 1650, due = paid ? 0 : 1650, type = paid ? 0 : 1, rebate = 0 },
            ["customer"] = new { name = "Lina", phoneNumber = "+97455501234", email = "lina@example.test" },
            ["deliveryAddress"] = new { street = "12 Palm Street", area = "West Bay", city = "Doha", extraAddressInfo = "Gate 2" },
            ["courier"] = new { deliveryBy = "restaurant", name = "", phone = "" },
            ["items"] = new object[]
            {
                new { _id = "l1", plu = "912001", name = "Burger", price = 400, quantity = 1, remark = "Well done",
                      subItems = new[] { new { plu = "MOD_912101", name = "Cheese", price = 50, quantity = 1 }, new { plu = "912102", name = "Bacon", price = 50, quantity = 1 } } },
                new { _id = "l2", plu = "912002", name = "Fries", price = 300, quantity = 2, remark = (string?)null,
                      subItems = new[] { new { plu = "912103", name = "Salt", price = 0, quantity = 1 } } }
            }
        });

    /// <summary>
    /// Lowercase hex of HMAC-SHA256 over the UTF-8 body keyed with the secret; any change to the
    /// body or the key changes the value.
    /// </summary>
    private static string Sign(string body, string secret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

    /// <summary>
    /// A null signature leaves the header off, which tests the unsigned path and sends unsigned
    /// webhooks when HMAC is off.
    /// </summary>
    private static Task<HttpResponseMessage> SendWebhookAsync(HttpClient client, string body, string? signature)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/DeliverectOrders/webhook")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // The header name is the same one the table-bill calls use.
        if (signature != null) request.Headers.Add("x-server-authorization-hmac-sha256", signature);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Signs only when the latest SettingsAsync turned HMAC on. It fails unless the API answers
    /// status "success", and returns the new master id.
    /// </summary>
    private async Task<long> IntakeAsync(string body)
    {
        using var deliverect = _api.Factory.CreateClient();
        // Uses a bare client, so the webhook carries no outlet API key.
        var result = await Json(await SendWebhookAsync(deliverect, body, _hmac ? Sign(body, Secret) : null));
        Assert.Equal("success", result.GetProperty("status").GetString());
        return result.GetProperty("master_id").GetInt64();
    }

    /// <summary>
    /// Sends a staff action through the keyed client, checks the HTTP code and returns the body's
    /// code field, such as Success, Pending, InvalidState or CompanyRequired.
    /// </summary>
    private async Task<string> ActionAsync(long masterId, string action, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _api.Client.PostAsync($"/api/v1/DeliverectOrders/{masterId}/{action}", null);
        // The code is checked before parsing, because Json also lets 400 and 409 bodies through.
        Assert.Equal(expected, response.StatusCode);
        return (await Json(response)).GetProperty("code").GetString()!;
    }

    private async Task<JsonElement> DetailsAsync(long masterId, string query = "") =>
        await Json(await _api.Client.GetAsync($"/api/v1/DeliverectOrders/{masterId}/details{query}"));

    private static IEnumerable<JsonElement> Tracker(JsonElement details) => details.GetProperty("tracker").EnumerateArray();

    /// <summary>
    /// FirstOrDefault returns default(JsonElement) when nothing matches, and its ValueKind is
    /// Undefined; callers test for that.
    /// </summary>
    private async Task<JsonElement> TrackerRowAsync(long masterId, Func<JsonElement, bool> match)
    {
        var rows = await Json(await _api.Client.GetAsync($"/api/v1/DeliverectOrders/{masterId}/tracker"));
        return rows.EnumerateArray().FirstOrDefault(match);
    }

    /// <summary>Waits until the order's tracker holds the status (the local commit after Deliverect confirmed it).</summary>
    private Task TrackedAsync(long masterId, int status) =>
        UntilAsync(async () => (await TrackerRowAsync(masterId, t => t.GetProperty("NewStatus").GetInt32() == status)).ValueKind != JsonValueKind.Undefined);

    /// <summary>
    /// Reads back what the outside endpoint recorded for the order from the host of the configured
    /// Deliverect API base URL, using a separate HttpClient rather than the in-process server.
    /// </summary>
    private async Task<JsonElement> StandInOrderAsync(string orderId)
    {
        // GetLeftPart(Authority) keeps only the scheme, host and port, so the path under the
        // configured base URL is dropped.
        using var outside = new HttpClient { BaseAddress = new Uri(new Uri(_api.Configuration["Deliverect:ApiBaseUrl"]!).GetLeftPart(UriPartial.Authority)) };
        return await Json(await outside.GetAsync("/standin/deliverect/orders/" + orderId));
    }

    /// <summary>The statuses the stand-in received for the order, once it has at least <paramref name="count"/>.</summary>
    private async Task<int[]> StatusesAsync(string orderId, int count)
    {
        // Polls every 100 ms, up to 101 reads. It returns whatever is there without failing, so
        // callers assert the array themselves.
        for (int i = 0; ; i++)
        {
            var statuses = (await StandInOrderAsync(orderId)).GetProperty("statuses").EnumerateArray().Select(s => s.GetProperty("status").GetInt32()).ToArray();
            // Count 0 returns after the first read.
            if (statuses.Length >= count || i == 100) return statuses;
            await Task.Delay(100);
        }
    }

    /// <summary>Runs the worker until the stand-in holds the order's statuses and no update is left queued.</summary>
    private Task RunWorkerAsync(string orderId, int count) => RunWorkerAsync(SentAsync(orderId, count));

    /// <summary>
    /// True once the outside endpoint holds the statuses and no tracker row for the order still has
    /// a Notify_After_Utc queue mark.
    /// </summary>
    private Func<Task<bool>> SentAsync(string orderId, int count) => async () => (await StatusesAsync(orderId, 0)).Length >= count
        && Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM DeliverectOrdersTracker WHERE Deliverect_Order_ID = @Id AND Notify_After_Utc IS NOT NULL", ("@Id", orderId))) == 0;

    /// <summary>
    /// The program's DeliverectNotificationWorker, run until the condition holds. Between these
    /// runs it stays stopped, so no round races a step that expects a queued update.
    /// </summary>
    private async Task RunWorkerAsync(Func<Task<bool>> until)
    {
        // Resolved each time from the host's service list, so the worker started and stopped here
        // is the one the host runs.
        var worker = Worker;
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await UntilAsync(until);
        }
        finally
        {
            // Always stops the worker, even when the wait's assertion throws.
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Checks up to 100 times, 100 ms apart (about ten seconds), and then asserts a final
    /// evaluation, so a condition that never holds fails the test.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }

    /// <summary>
    /// The hosted services are searched for the worker; Single throws if none or more than one is
    /// registered.
    /// </summary>
    private DeliverectNotificationWorker Worker =>
        _api.Factory.Services.GetServices<IHostedService>().OfType<DeliverectNotificationWorker>().Single();

    /// <summary>
    /// Upserts this outlet's settings row and then makes the API load it, either by reloading
    /// settings or through the ensure-schema route.
    /// </summary>
    private async Task SettingsAsync(bool autoAccept, bool hmac = false, string clientSecret = "", bool autoPrint = false,
        int heartbeatSeconds = 1, bool viaEnsureSchema = false)
    {
        // Remembered so IntakeAsync signs exactly when the server validates.
        _hmac = hmac;
        // The INSERT runs only when the row is missing; the UPDATE then sets every field the tests
        // depend on, including blank client, account and location ids.
        await ExecAsync(@"IF NOT EXISTS (SELECT 1 FROM DeliverectSettings WHERE Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O)
                INSERT INTO DeliverectSettings (Customer_ID, Restaurant_ID, Outlet_ID) VALUES (@C, @R, @O);
            UPDATE DeliverectSettings SET isEnabled = 1, Auto_Accept = @A, Auto_Print = @P, EnableHmacValidation = @H,
                WebhookSecret = @S, Heartbeat_Interval_Sec = @HB, Client_ID = '', Client_Secret = @CS, Account_ID = '', Location_ID = '', Updated_DateTime = GETDATE()
            WHERE Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O;",
            ("@A", autoAccept), ("@P", autoPrint), ("@H", hmac), ("@S", Secret), ("@CS", clientSecret), ("@HB", heartbeatSeconds));
        // P13 loads the row through ensure-schema; the other tests reload the helper's cached
        // settings directly.
        if (viaEnsureSchema)
            Assert.Equal(HttpStatusCode.OK, (await _api.Client.PostAsync("/api/v1/DeliverectSettings/ensure-schema", null)).StatusCode);
        else
            DeliverectSettingsHelper.ReloadSettings();
    }

    /// <summary>
    /// Parses a response body for later use with GetProperty.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        // 400 and 409 are let through because many steps expect a refusal body. Any other failure
        // code stops the test with the body in the message.
        Assert.True(response.IsSuccessStatusCode || (int)response.StatusCode is 400 or 409, $"{(int)response.StatusCode}: {text}");
        // Clone copies the root element so it stays usable apart from the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    // ─── Data the POS holds and no route writes ──────────────────────────

    private static async Task SeedAsync()
    {
        // Creates the integration schema before seeding, because the seed writes integration
        // columns on DeliveryCompanies.
        await DeliverectSchemaHelper.EnsureDeliverectIntegrationSchemaAsync();
        // Each insert is guarded by a row check, so reseeding a database that already holds these
        // rows adds nothing. The Payment_ID counter is seeded at 0 only when it is missing.
        await ExecAsync(@"
            IF NOT EXISTS (SELECT 1 FROM DeliveryCompanies WHERE Customer_ID = @C AND Company_ID = 1201)
                INSERT INTO DeliveryCompanies (Customer_ID, Restaurant_ID, Company_ID, Company_Name, isActive, Receivables_Account, Expenses_Account,
                    Per_Order_Percentage, Per_Order_Fixed, Per_Order_Minimum, Deliverect_Channel_ID, Deliverect_Channel_Link_ID)
                VALUES (@C, @R, 1201, 'H12 Express', 1, 1210912, 5110912, 0, 0, 0, 9120, 'h12-link-mapped'),
                       (@C, @R, 1202, 'H12 Couriers', 1, 1210913, 5110913, 0, 0, 0, NULL, NULL);
            IF NOT EXISTS (SELECT 1 FROM CustomersCOA WHERE Customer_ID = @C AND Account_ID = 10301912)
                INSERT INTO CustomersCOA (Customer_ID, Restaurant_ID, Account_ID, Account_Name, Account_Name_SL, isActive)
                VALUES (@C, @R, 10301912, 'H12 Card', N'بطاقة', 1);
            IF NOT EXISTS (SELECT 1 FROM CustomersCOA WHERE Customer_ID = @C AND Account_ID = 10102912)
                INSERT INTO CustomersCOA (Customer_ID, Restaurant_ID, Account_ID, Account_Name, isActive) VALUES (@C, @R, 10102912, 'H12 Cashbox', 1);
            IF NOT EXISTS (SELECT 1 FROM DinnerTables WHERE Customer_ID = @C AND DT_ID = 9120)
                INSERT INTO DinnerTables (Customer_ID, Restaurant_ID, Outlet_ID, DT_ID, DT_Name, Section_ID, isOccupied, isActive)
                VALUES (@C, @R, @O, 9120, 'H12-T1', 912, 0, 1);
            IF NOT EXISTS (SELECT 1 FROM DinnerSections WHERE Customer_ID = @C AND Section_ID = 912)
                INSERT INTO DinnerSections (Customer_ID, Restaurant_ID, Outlet_ID, Section_ID, Section_Name, isActive) VALUES (@C, @R, @O, 912, 'H12 Hall', 1);
            IF NOT EXISTS (SELECT 1 FROM OutletsCounters WHERE Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O AND Counter_Kind = 'Payment_ID')
                INSERT INTO OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (@C, @R, @O, 'Payment_ID', 0);");
    }

    private static async Task<SqlCommand> CommandAsync(string sql, (string Name, object Value)[] parameters)
    {
        var connection = new SqlConnection(AppConfig.POSConnString);
        await connection.OpenAsync();
        var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@C", AppConfig.Customer_ID);
        command.Parameters.AddWithValue("@R", AppConfig.Restaurant_ID);
        command.Parameters.AddWithValue("@O", AppConfig.Outlet_ID);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // The command owns its connection: disposing the command through await using also closes
        // the connection.
        command.Disposed += (_, _) => connection.Dispose();
        return command;
    }

    private static async Task ExecAsync(string sql, params (string, object)[] parameters)
    {
        await using var command = await CommandAsync(sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<object?> ScalarAsync(string sql, params (string, object)[] parameters)
    {
        await using var command = await CommandAsync(sql, parameters);
        var value = await command.ExecuteScalarAsync();
        // SQL NULL comes back as DBNull; it is turned into null so that Assert.Null and the null
        // checks work.
        return value is DBNull ? null : value;
    }
}
