// An outlet app's part against the started LocalAPI: licence, update check, a WaiterPad order,
// the KDS board, the Deliverect board, and the customer check printed on a network printer.
// Usage: dotnet run --project examples/OutletExample -- [LocalAPI URL] [API key] [printer port]
using Jasmine.Deliverect.Core.Extensions;
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;
using Jasmine.Outlet.Core.Printing;
using Jasmine.Outlet.Core.Services;
using OutletExample;
using Zenvitia.Printing.Abstractions;
using Zenvitia.Printing.Thermal.EscPos;
using Zenvitia.Printing.Transports;

var settings = new InMemoryOutletSettings
{
    ServerUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/",
    ApiKey = args.Length > 1 ? args[1] : "jasmine-local-key-1001-1-1",
};
var printerPort = args.Length > 2 ? int.Parse(args[2]) : 9110;
var outDir = Path.GetFullPath(Path.Combine(".run", "example"));
Directory.CreateDirectory(outDir);

var api = new JasmineLocalApiClient();
settings.ConfigureApiClient(api);

// Licence: the licence server refuses every code, so the app stays unlicensed.
var licences = new OutletLicenceManager(api, settings);
var (activation, activationMessage) = await licences.ActivateLicenceAsync("EXAMPLE-0001-0001");
Console.WriteLine($"Licence activation: {activation} - {activationMessage}");
var (legalStatus, _) = licences.GetLicenceStatus();
Console.WriteLine($"Licence status: {legalStatus}");

// App update: this KDS build is older than the cloud's latest, so an installer is offered.
var updates = new AppUpdateService(api);
var update = await updates.CheckForUpdateAsync("Jasmine KDS", "3.0.0");
Console.WriteLine($"Update check: {update.Status} {update.ServerVersion} - {update.Description}");
if (update.IsDirectInstaller)
{
    var (downloaded, installerPath, downloadError) = await updates.DownloadInstallerAsync(update.DownloadUrl!, outDir, "JasmineKDS_Setup.exe");
    Console.WriteLine(downloaded ? $"Installer saved: {installerPath}" : $"Installer download failed: {downloadError}");
}

// WaiterPad: two items, ordered and sent to the kitchen.
var orderRequest = new CreateOrderWithDetailsRequest
{
    Waiter_Name = "Example Waiter",
    Order_Upper_Line = "Table 1",
    Items =
    [
        new OrderItemDto { Menu_Category_Kind = "Food", Menu_Item_ID = 101, Menu_Item_Name_PL = "Chicken Shawarma", Menu_Item_Name_SL = "شاورما دجاج", Ordered_Item_Qty = 2, Ordered_Item_Price = 18m, Ordered_Item_TaxedPrice = 18.9m },
        new OrderItemDto { Menu_Category_Kind = "Food", Menu_Item_ID = 102, Menu_Item_Name_PL = "Lentil Soup", Menu_Item_Name_SL = "شوربة عدس", Ordered_Item_Qty = 1, Ordered_Item_Price = 12m, Ordered_Item_TaxedPrice = 12.6m },
    ],
};
var created = await api.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails", orderRequest);
Console.WriteLine($"Order created: #{created.Master_ID} seq {created.Order_Seq}, {created.TotalItemsQty} items, {created.Value_Net:0.00}");

// KDS: this screen is the packaging station, whose board holds every order with a waiting item.
settings.StationId = KdsOrderHelper.PackagingStationId;
settings.StationNamePL = KdsStrings.PackagingStation("en");
settings.StationNameSL = KdsStrings.PackagingStation("ar");
var kds = new KdsWorkspaceService(api) { GridColumns = settings.KdsGridColumns, GridRows = settings.KdsGridRows };
var (boardOk, boardError, slots) = await kds.RefreshKdsBoardAsync(settings.StationId, resetToFirstPage: true);
Console.WriteLine($"KDS board '{settings.GetActiveStationDisplayName()}': {(boardOk ? $"{kds.DisplayedOrdersCount} orders, page 1 of {kds.TotalPages}" : boardError)}");
foreach (var slot in slots.Where(s => s.IsVisible))
{
    Console.WriteLine($"  #{slot.Master!.Master_ID}: " + string.Join(", ", slot.Items.Select(i => $"{i.FormattedQty} x {i.GetDisplayedName(settings.IsArabic)}")));
}

// Deliverect: the active aggregator orders and the first one's details.
var deliverectOrders = await api.GetActiveDeliverectOrdersAsync();
Console.WriteLine($"Active Deliverect orders: {deliverectOrders.Count}");
foreach (var o in deliverectOrders)
{
    Console.WriteLine($"  {o.DisplayOrderId} {o.GetOrderKindName(settings.IsArabic)} {o.Value_Net:0.00} {o.GetPaymentCoverageText(settings.IsArabic)}");
}
if (deliverectOrders.Count > 0)
{
    var details = await api.GetDeliverectOrderDetailsAsync(deliverectOrders[0].Master_ID);
    Console.WriteLine($"  details of #{deliverectOrders[0].Master_ID}: " + string.Join(", ", (details?.Items ?? new()).Select(i => $"{i.Item_Qty:0.##} x {i.Displayed_Name_PL}")));
}

// POS: the customer check of the new order, saved as a preview and printed.
var masters = await api.GetAsync<List<OrderMasterDto>>($"WaiterPad/GetOrdersMastersForUser?User_Name={Uri.EscapeDataString(orderRequest.Waiter_Name)}");
var master = masters.First(m => m.Master_ID == created.Master_ID);
var lines = await api.GetAsync<List<ReceiptLineDto>>($"Receipts/{master.Master_ID}/lines");
var options = new CustomerCheckReceiptOptions
{
    ReceiptMode = CustomerReceiptMode.ProForma,
    RestaurantName = settings.RestaurantNamePL,
    BranchName = settings.OutletNamePL,
};
var previewPath = Path.Combine(outDir, $"customer-check-{master.Master_ID}.png");
CustomerCheckReceiptFormatter.SaveReceiptPreviewImage(master, lines, options, previewPath);
Console.WriteLine($"Customer check preview: {previewPath} ({lines.Count} lines)");

var job = new EscPosBuilder()
    .Initialize()
    .AddRasterImage(CustomerCheckReceiptFormatter.BuildReceiptRaster(master, lines, options))
    .Feed(3)
    .Cut()
    .Build();
File.WriteAllBytes(Path.Combine(outDir, $"customer-check-{master.Master_ID}.bin"), job);
var printer = new NetworkSocketTransport();
var printed = await printer.ConnectAsync(new PrinterDeviceInfo { Name = "Receipt printer", Address = "127.0.0.1", Port = printerPort })
    ? await printer.SendBytesAsync(job)
    : PrintJobResult.Fail(printer.LastError);
await printer.DisconnectAsync();
Console.WriteLine($"Printed: {printed.Success} - {printed.BytesSent} bytes {printed.Message}");
return printed.Success ? 0 : 1;
