/*
 * Drives the order and kitchen endpoints over HTTP through the shared fixture. Each test builds
 * its own floor with PosFloor.SetUpAsync and opens orders through WaiterPad. It then reads back
 * the KDS boards, menus, bills, receipts and fees and checks them against rows and counters read
 * by SQL. Tests that need more than the floor's seed insert rows under fresh ids from
 * PosFloor.NewId, so data left by other tests does not match their filters. The last tests call
 * TaxCalculatorHelper directly and send malformed requests to check how they are refused.
 */
using System.Net;
using System.Text.Json;
using Jasmine.Tests.LocalApi;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;

namespace Jasmine.Tests.OrdersAndKds;

/// <summary>
/// P3 to P10 through the LocalAPI over HTTP against the stand-ins: orders written by WaiterPad,
/// the KDS boards and served marking, the menu catalogue, bills, receipts, fees and tax; then the
/// rules they rest on (board filters, counters, VAT split, refused requests).
/// </summary>
[Collection(LocalApiCollection.Name)]
public class OrdersAndKdsTests
{
    private readonly LocalApiFixture _api;

    public OrdersAndKdsTests(LocalApiFixture api) => _api = api;

    /// <summary>
    /// Reduces results to their ids in response order, so Assert.Equal on these lists checks order
    /// as well as membership.
    /// </summary>
    private static List<long> Ids(IEnumerable<OrderDetailDto> details) => details.Select(d => d.Detail_ID).ToList();

    private static List<long> Masters(IEnumerable<OrderMasterDto> masters) => masters.Select(m => m.Master_ID).ToList();

    // ─── P3 to P5: KDS ──────────────────────────────────────────────────────

    [Fact]
    public async Task P3_StationBoard_ListsTheSentLiveItemsOfItsStation()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // The order comes back as four detail ids, one per unit as P6 shows: indexes 0 to 2 are
        // burgers and index 3 is the juice.
        var order = await f.OpenOrderAsync(f.BurgerLine(3), f.JuiceLine(1));
        // A second order with SendToKitchen false, which must stay off every board.
        var unsent = await f.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails",
            new { Order_Kind = 2, Waiter_Name = f.Waiter, SendToKitchen = false, Items = new[] { f.BurgerLine(1) } });
        // Voids the third burger in SQL, so the grill should list only the first two.
        long voided = order.CreatedDetailIDs[2];
        await f.SqlAsync("UPDATE OrdersDetails SET isVoided = 1 WHERE Master_ID = @M AND Detail_ID = @D",
            ("@M", order.Master_ID), ("@D", voided));

        var stations = await f.GetAsync<List<KitchenStationDto>>("KDS/GetKitchenStations");
        Assert.Equal("Grill " + f.Grill, stations.Single(s => s.Station_ID == f.Grill).Station_Name_PL);

        // A count of 1 shows that neither the unsent order nor the voided line adds to the grill.
        Assert.Equal(1, (await f.GetAsync<KdsOrderCountDto>($"KDS/GetOrdersCountForStation?Station_ID={f.Grill}")).Qty);
        Assert.Equal([order.Master_ID], Masters(await f.GetAsync<List<OrderMasterDto>>($"KDS/GetOrdersMastersForStation?Station_ID={f.Grill}")));
        var burgers = order.CreatedDetailIDs.Take(2).ToList();
        Assert.Equal(burgers, Ids(await f.GetAsync<List<OrderDetailDto>>($"KDS/GetOrdersDetailsForStation?Master_ID={order.Master_ID}&Station_ID={f.Grill}")));
        Assert.Equal(burgers, Ids(await f.GetAsync<List<OrderDetailDto>>($"KDS/GetAllOrdersDetailsForStation?Station_ID={f.Grill}")));
        // The bar lists only the juice, so lines are split by station.
        Assert.Equal([order.CreatedDetailIDs[3]], Ids(await f.GetAsync<List<OrderDetailDto>>($"KDS/GetAllOrdersDetailsForStation?Station_ID={f.Bar}")));
        Assert.DoesNotContain(unsent.Master_ID, Masters(await f.GetAsync<List<OrderMasterDto>>($"KDS/GetOrdersMastersForStation?Station_ID={f.Grill}")));
    }

    [Fact]
    public async Task P4_PackagingBoard_ListsEveryOrderWithAWaitingItem()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // The packaging board covers the whole outlet, which other tests also fill. Only the rise
        // from this snapshot is checked.
        int before = (await f.GetAsync<KdsOrderCountDto>("KDS/GetOrdersCountForPackaging")).Qty;
        var order = await f.OpenOrderAsync(f.BurgerLine(1), f.JuiceLine(2));
        var unsent = await f.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails",
            new { Order_Kind = 2, Waiter_Name = f.Waiter, SendToKitchen = false, Items = new[] { f.JuiceLine(1) } });

        // The count rises by one for the sent order; the unsent order adds nothing.
        Assert.Equal(before + 1, (await f.GetAsync<KdsOrderCountDto>("KDS/GetOrdersCountForPackaging")).Qty);
        var masters = Masters(await f.GetAsync<List<OrderMasterDto>>("KDS/GetOrdersMastersForPackaging"));
        Assert.Contains(order.Master_ID, masters);
        Assert.DoesNotContain(unsent.Master_ID, masters);
        // All lines of a sent order, from both stations, wait for packaging.
        Assert.Equal(order.CreatedDetailIDs, Ids(await f.GetAsync<List<OrderDetailDto>>($"KDS/GetOrdersDetailsForPackaging?Master_ID={order.Master_ID}")));
        var all = await f.GetAsync<List<OrderDetailDto>>("KDS/GetAllOrdersDetailsForPackaging");
        Assert.Equal(order.CreatedDetailIDs, Ids(all.Where(d => d.Master_ID == order.Master_ID)));
        Assert.DoesNotContain(all, d => d.Master_ID == unsent.Master_ID);
    }

    [Fact]
    public async Task P5_MarkServed_PerStation_PerDetail_AndForPackaging()
    {
        var f = await PosFloor.SetUpAsync(_api);
        var order = await f.OpenOrderAsync(f.BurgerLine(2), f.JuiceLine(1));
        var other = await f.OpenOrderAsync(f.JuiceLine(2));

        // Serves the grill part of the order: its two burger rows, so AffectedCount is 2.
        var grill = await f.PostAsync<JsonElement>("KDS/RegisterMasterAsServedForStation",
            PosFloor.Form(("Master_ID", order.Master_ID), ("Station_ID", f.Grill)));
        Assert.Equal(2, grill.GetProperty("AffectedCount").GetInt32());
        // The grill drops to 0, while the bar still has two orders with juice waiting. The order
        // stays on packaging because its juice is not yet served.
        Assert.Equal(0, (await f.GetAsync<KdsOrderCountDto>($"KDS/GetOrdersCountForStation?Station_ID={f.Grill}")).Qty);
        Assert.Equal(2, (await f.GetAsync<KdsOrderCountDto>($"KDS/GetOrdersCountForStation?Station_ID={f.Bar}")).Qty);
        Assert.Contains(order.Master_ID, Masters(await f.GetAsync<List<OrderMasterDto>>("KDS/GetOrdersMastersForPackaging")));

        // Details_IDs is a comma-separated list. The unparsable x is skipped, so only the juice is
        // marked and AffectedCount is 1.
        var juice = await f.PostAsync<JsonElement>("KDS/RegisterOrdersDetailsAsServed",
            PosFloor.Form(("Details_IDs", $"{order.CreatedDetailIDs[2]}, x")));
        Assert.Equal(1, juice.GetProperty("AffectedCount").GetInt32());
        Assert.Equal([other.Master_ID], Masters(await f.GetAsync<List<OrderMasterDto>>($"KDS/GetOrdersMastersForStation?Station_ID={f.Bar}")));
        // With every line served, the order leaves the packaging board.
        Assert.DoesNotContain(order.Master_ID, Masters(await f.GetAsync<List<OrderMasterDto>>("KDS/GetOrdersMastersForPackaging")));

        // Marks the other order's two juice rows through packaging, without passing through a
        // station.
        var packed = await f.PostAsync<JsonElement>("KDS/RegisterMasterAsServedForPackaging", PosFloor.Form(("Master_ID", other.Master_ID)));
        Assert.Equal(2, packed.GetProperty("AffectedCount").GetInt32());
        var served = await f.RowsAsync("SELECT isServed FROM OrdersDetails WHERE Master_ID IN (@A, @B)",
            ("@A", order.Master_ID), ("@B", other.Master_ID));
        // The first order's 3 rows plus the other's 2 must all be served, which gives 5.
        Assert.Equal(5, served.Count(r => (bool)r[0]));
        // Serving through packaging also clears the bar board, so no order is left there.
        Assert.Empty(await f.GetAsync<List<OrderMasterDto>>($"KDS/GetOrdersMastersForStation?Station_ID={f.Bar}"));
    }

    // ─── P6, P7: WaiterPad ──────────────────────────────────────────────────

    [Fact]
    public async Task P6_WaiterPadRead_TablesTheWaitersOrdersAndTheirLines()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // Before any order the table is free, and its section and name follow the floor's naming.
        var table = (await f.GetAsync<List<DinnerTableDto>>("WaiterPad/GetListOfOutletTables")).Single(t => t.DT_ID == f.Table);
        Assert.Equal(("Hall " + f.Section, f.TableName, false), (table.Section_Name, table.DT_Name, table.IsOccupied));

        var order = await f.OpenOrderAsync(f.BurgerLine(2), f.JuiceLine(1));
        // Opening an order occupies the table, so OnlyAvailable leaves it out.
        Assert.DoesNotContain(await f.GetAsync<List<DinnerTableDto>>("WaiterPad/GetListOfOutletTables?OnlyAvailable=true"), t => t.DT_ID == f.Table);
        var mine = await f.GetAsync<List<OrderMasterDto>>($"WaiterPad/GetOrdersMastersForUser?User_Name={f.Waiter}");
        // DT_ID comes back as a string. Three items and 56.500 match two burgers at 23 and a juice
        // at 10.5, as P9's receipt prices them.
        Assert.Equal((order.Master_ID, f.Table.ToString(), 3, 56.500m), (mine.Single().Master_ID, mine[0].DT_ID, mine[0].Order_ItemsQty, mine[0].Value_Net));
        Assert.Equal("Dine In", mine[0].Order_Kind_Desc_PL);
        // The waiter has no closed orders, so the Status=Closed filter returns nothing.
        Assert.Empty(await f.GetAsync<List<OrderMasterDto>>($"WaiterPad/GetOrdersMastersForUser?User_Name={f.Waiter}&Status=Closed"));

        var lines = await f.GetAsync<List<OrderDetailDto>>($"WaiterPad/GetOrderDetails?Master_ID={order.Master_ID}");
        Assert.Equal(["Burger", "Burger", "Juice"], lines.Select(d => d.Item_Name_PL));
        // Each unit is its own row of quantity 1, added by the waiter and already sent.
        Assert.All(lines, d => Assert.Equal((1m, f.Waiter, true), (d.Item_Qty, d.Added_By, d.isSent)));
    }

    [Fact]
    public async Task P7_WaiterPadWrite_OpensABillOnATable_WithIdsFromTheCounters_AndAddsToIt()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // Snapshot of the counters. Each new id is the counter plus one, and the counter then
        // holds that id.
        var before = await f.CountersAsync();

        var order = await f.OpenOrderAsync(f.BurgerLine(2), f.JuiceLine(1));
        Assert.Equal(before["OrdersMaster_ID"] + 1, order.Master_ID);
        Assert.Equal(before["OrdersMaster_Seq"] + 1, order.Order_Seq);
        // Three detail ids, consecutive after the detail counter.
        Assert.Equal(Enumerable.Range(1, 3).Select(i => before["OrdersDetail_ID"] + i), order.CreatedDetailIDs);
        // 56.500 and 56.50 differ only in scale. Decimal equality compares values, so both match.
        Assert.Equal((3, 56.500m, 56.50m), (order.TotalItemsQty, order.Value_Grand, order.Value_Net));

        // Adding a juice keeps the order's sequence number and takes the next detail id. The
        // totals rise by 10.5, from 56.5 to 67.
        var added = await f.PostAsync<OrderOperationResultDto>("WaiterPad/AddItemsToOrder",
            new { order.Master_ID, User_Name = f.Waiter, Items = new[] { f.JuiceLine(1) } });
        Assert.Equal((4, 67.000m, 67.00m, order.Order_Seq), (added.TotalItemsQty, added.Value_Grand, added.Value_Net, added.Order_Seq));
        Assert.Equal([order.CreatedDetailIDs[2] + 1], added.CreatedDetailIDs);

        var after = await f.CountersAsync();
        // The counters end on the last issued ids. RTP_ID rose by 2 over the create and the add,
        // just as it rises by 1 per order in the counters test below.
        Assert.Equal((order.Master_ID, order.Order_Seq, added.CreatedDetailIDs[0], before["RTP_ID"] + 2),
            (after["OrdersMaster_ID"], after["OrdersMaster_Seq"], after["OrdersDetail_ID"], after["RTP_ID"]));
        var row = (await f.RowsAsync(@"SELECT m.Order_ItemsQty, m.Value_Grand, m.Tax_VAT, m.Value_Net, m.Value_Net_Without_VAT, t.isOccupied
            FROM OrdersMaster m JOIN DinnerTables t ON t.DT_ID = m.DT_ID AND t.Outlet_ID = m.Outlet_ID
            WHERE m.Outlet_ID = @O AND m.Master_ID = @M", ("@O", PosFloor.Outlet), ("@M", order.Master_ID))).Single();
        // These figures fit 5% VAT carried inside 67.000: 67.000 / 1.05 = 63.810 without VAT,
        // leaving 3.190. The table is marked occupied.
        Assert.Equal(new object[] { 4, 67.000m, 3.190m, 67.000m, 63.810m, true }, row);

        // A header with no lines takes the next master id, and its net is the 4.5 delivery charge
        // alone.
        var header = await f.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderMaster",
            new { Order_Kind = 2, Waiter_Name = f.Waiter, Delivery_Charges = 4.5m });
        Assert.Equal((order.Master_ID + 1, 0, 4.5m), (header.Master_ID, header.TotalItemsQty, header.Value_Net));
        Assert.Empty(header.CreatedDetailIDs);
    }

    // ─── P8: menu catalogue ─────────────────────────────────────────────────

    [Fact]
    public async Task P8_MenuCatalogue_ListsWhatThePosStored()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // r is a new restaurant id, so the lists below only see rows this test inserts. The tag
        // code is built from r for the same reason.
        long r = PosFloor.NewId(), menu = PosFloor.NewId(), other = PosFloor.NewId(), cat = PosFloor.NewId(), hidden = PosFloor.NewId();
        long addOn = PosFloor.NewId(), set = PosFloor.NewId(), stale = PosFloor.NewId();
        string tag = "G" + r;
        // Juice's promotion window starts tomorrow, while Burger's covers now. Stale is an
        // inactive item and Hidden an inactive category. The Unlisted tag has no AppTags row.
        await f.SqlAsync(@"
            INSERT INTO Menus (Customer_ID, Restaurant_ID, Menu_ID, Display_Name, isDefault) VALUES (@C, @R, @Menu, N'Main', 1);
            INSERT INTO Menus (Customer_ID, Restaurant_ID, Menu_ID, Display_Name, isDefault) VALUES (@C, @R, @Other, N'Brunch', 0);
            INSERT INTO MenusCategories (Customer_ID, Restaurant_ID, Menu_ID, Category_ID, Category_Name_PL, Display_Order, isActive, Show_Image) VALUES (@C, @R, @Menu, @Cat, N'Grill', 1, 1, 0);
            INSERT INTO MenusCategories (Customer_ID, Restaurant_ID, Menu_ID, Category_ID, Category_Name_PL, Display_Order, isActive, Show_Image) VALUES (@C, @R, @Menu, @Hidden, N'Old', 2, 0, 0);
            INSERT INTO MenusItems (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Category_Kind, isActive, Show_New_Meal, Show_Special,
                Item_Name_PL, Item_Name_SL, Price, Cost, Taxed_Price, Under_Promotion, Promotion_Full_Day, Promotion_Start_Date, Promotion_End_Date,
                Promotion_Price, Promotion_Taxed_Price, Show_Image, Show_Video, Dinein_Only, Show_Meat_Origin, Show_Nutrition_Values, Calories, Total_Fat,
                Saturated_Fat, Cholesterol, Sodium, Carbonhydrates, Sugars, Fiber, Protein, Allow_Open_Price)
            VALUES (@C, @R, @Menu, @Burger, N'Food', 1, 0, 0, N'Burger', N'-', 21.905, 1, 23, 1, 1, DATEADD(DAY, -1, GETDATE()), DATEADD(DAY, 1, GETDATE()),
                    21.905, 23, 0, 0, 0, 0, 0, 250, 0, 0, 0, 0, 0, 0, 0, 0, 0),
                   (@C, @R, @Menu, @Juice, N'Drink', 1, 0, 0, N'Juice', N'-', 10, 1, 10.5, 1, 1, DATEADD(DAY, 1, GETDATE()), DATEADD(DAY, 3, GETDATE()),
                    10, 10.5, 0, 0, 0, 0, 0, 250, 0, 0, 0, 0, 0, 0, 0, 0, 0),
                   (@C, @R, @Menu, @Stale, N'Food', 0, 0, 0, N'Stale', N'-', 1, 1, 1, 0, 1, DATEADD(DAY, -1, GETDATE()), DATEADD(DAY, 1, GETDATE()),
                    1, 1, 0, 0, 0, 0, 0, 250, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            INSERT INTO MenusItemsInCategories (Customer_ID, Restaurant_ID, Menu_ID, Category_ID, Item_ID, Display_Order) VALUES (@C, @R, @Menu, @Cat, @Burger, 1);
            INSERT INTO MenusAddOns (Customer_ID, Restaurant_ID, Menu_ID, AddOn_ID, AddOn_Name_PL, Display_Order, Price, Cost, isActive) VALUES (@C, @R, @Menu, @AddOn, N'Cheese', 1, 2, 0.5, 1);
            INSERT INTO MenusItemsModifiersSets (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Set_ID, Set_Title, Display_Order, Min_Choice, Max_Choice) VALUES (@C, @R, @Menu, @Burger, @Set, N'Extras', 1, 0, 2);
            INSERT INTO MenusModifiersInSets (Customer_ID, Restaurant_ID, Menu_ID, Set_ID, AddOn_ID) VALUES (@C, @R, @Menu, @Set, @AddOn);
            INSERT INTO AppTags (Tag_Code, Tag_Kind, Tag_Description_PL, Tag_Description_SL, Deliverect_Tag_ID) VALUES (@Tag, N'Allergen', N'Gluten', N'غلوتين', 1);
            INSERT INTO MenusItemsTags (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Tag_Code) VALUES (@C, @R, @Menu, @Burger, @Tag);
            INSERT INTO MenusItemsTags (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Tag_Code) VALUES (@C, @R, @Menu, @Burger, N'Unlisted');",
            ("@C", PosFloor.Customer), ("@R", r), ("@Menu", menu), ("@Other", other), ("@Cat", cat), ("@Hidden", hidden),
            ("@Burger", f.Burger), ("@Juice", f.Juice), ("@Stale", stale), ("@AddOn", addOn), ("@Set", set), ("@Tag", tag));
        string q = "?Restaurant_ID=" + r;

        // Both menus are returned, in the order listed.
        Assert.Equal(["Brunch", "Main"], (await f.GetAsync<List<MenuDto>>("MenuManagement/GetListofMenus" + q)).Select(m => m.Display_Name));
        // Without ShowAll only the active category comes back; with ShowAll the inactive one
        // follows it.
        Assert.Equal([cat], (await f.GetAsync<List<MenuCategoryDto>>("MenuManagement/GetListOfMenuCategories" + q)).Select(c => c.Category_ID));
        Assert.Equal([cat, hidden], (await f.GetAsync<List<MenuCategoryDto>>("MenuManagement/GetListOfMenuCategories" + q + "&ShowAll=true")).Select(c => c.Category_ID));
        // The Brunch menu has no categories.
        Assert.Empty(await f.GetAsync<List<MenuCategoryDto>>($"MenuManagement/GetListOfMenuCategories{q}&Menu_ID={other}"));

        var items = await f.GetAsync<List<MenuItemCatalogDto>>("MenuManagement/GetListOfMenuItems" + q);
        // Only active items are listed by default. Juice is stored with Under_Promotion 1 but
        // reported false because its window has not started, while Burger's window covers now.
        Assert.Equal([(f.Juice, "Drink", false), (f.Burger, "Food", true)], items.Select(i => (i.Item_ID, i.Category_Kind, i.Under_Promotion)));
        // Status_Filter=All brings back the inactive Stale item, while Kind_Filter and Sort_By
        // narrow the list to Food in Item_ID order.
        Assert.Equal([f.Burger, stale], (await f.GetAsync<List<MenuItemCatalogDto>>($"MenuManagement/GetListOfMenuItems{q}&Status_Filter=All&Kind_Filter=Food&Sort_By=Item_ID")).Select(i => i.Item_ID));
        Assert.Equal([f.Burger], (await f.GetAsync<List<MenuItemCatalogDto>>($"MenuManagement/GetListOfMenuItems{q}&Category_ID={cat}")).Select(i => i.Item_ID));
        var burger = await f.GetAsync<MenuItemCatalogDto>($"MenuManagement/GetMenuItemDetails{q}&Item_ID={f.Burger}");
        Assert.Equal((21.905m, 23.000m, 250m), (burger.Price, burger.Taxed_Price, burger.Calories));
        // hidden is a category id with no item row, so the details lookup answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync($"/api/v1/MenuManagement/GetMenuItemDetails{q}&Item_ID={hidden}")).StatusCode);

        Assert.Equal((cat, f.Burger), (await f.GetAsync<List<MenuItemInCategoryDto>>("MenuManagement/GetMenusItemsInCategories" + q)).Select(x => (x.Category_ID, x.Item_ID)).Single());
        Assert.Equal((addOn, "Cheese", 2.000m), (await f.GetAsync<List<Jasmine.Outlet.Core.DTOs.MenuAddOnDto>>("MenuManagement/GetMenusAddOns" + q))
            .Select(a => (a.AddOn_ID, a.AddOn_Name_PL, a.Price)).Single());
        Assert.Equal((set, addOn), (await f.GetAsync<List<MenuModifierInSetDto>>("MenuManagement/GetMenusModifiersInSets" + q)).Select(x => (x.Set_ID, x.AddOn_ID)).Single());
        Assert.Equal((f.Burger, set, "Extras", 2), (await f.GetAsync<List<MenuItemModifierSetDto>>("MenuManagement/GetMenusItemsModifiersSets" + q))
            .Select(x => (x.Item_ID, x.Set_ID, x.Set_Title, x.Max_Choice)).Single());
        Assert.Equal(("Allergen", "Gluten"), (await f.GetAsync<List<AppTagDto>>("MenuManagement/GetAppTags")).Where(t => t.Tag_Code == tag).Select(t => (t.Tag_Kind, t.Tag_Description_PL)).Single());
        // A tag code missing from AppTags still comes back, with kind Dietary and its code as the
        // description.
        Assert.Equal([(tag, "Allergen", "Gluten"), ("Unlisted", "Dietary", "Unlisted")], (await f.GetAsync<List<MenuItemTagDto>>("MenuManagement/GetMenusItemsTags" + q))
            .Select(t => (t.Tag_Code, t.Tag_Kind, t.Tag_Description_PL)));
    }

    // ─── P9: bills and receipts ─────────────────────────────────────────────

    [Fact]
    public async Task P9_BillOfTheTable_AndReceiptLines_AreTheOrdersLines()
    {
        var f = await PosFloor.SetUpAsync(_api);
        var order = await f.OpenOrderAsync(f.BurgerLine(2), f.JuiceLine(1));

        // Looks the bill up by table name. The lookup below uses the table id and must find the
        // same bill.
        var byName = await f.GetAsync<TableBillLookupResponse>($"TableBills/table/{PosFloor.Outlet}/{f.TableName}");
        Assert.True(byName.HasActiveOrder, byName.Message);
        var bill = byName.Bill!;
        // Bill_ID joins the outlet and master ids with a hyphen. 2.690 is 56.500 less 56.500 /
        // 1.05, which rounds to 53.810.
        Assert.Equal(($"{PosFloor.Outlet}-{order.Master_ID}", f.TableName, 56.500m, 2.690m, 56.500m, 0m),
            (bill.Bill_ID, bill.Table_Name, bill.Value_Net, bill.Tax_VAT, bill.Total_Due, bill.Paid_Amount));
        Assert.Equal(order.CreatedDetailIDs, bill.Items.Select(i => i.Detail_ID));
        // Line totals are VAT-exclusive: they sum to 53.810, and adding the 2.690 VAT gives the
        // net.
        Assert.Equal(bill.Value_Net, bill.Items.Sum(i => i.Line_Total) + bill.Tax_VAT);

        var byId = await f.GetAsync<TableBillLookupResponse>($"TableBills/table/{PosFloor.Outlet}/{f.Table}");
        Assert.Equal(bill.Bill_ID, byId.Bill!.Bill_ID);
        // An unknown table gives a normal answer with HasActiveOrder false, whereas an unknown
        // master id below gives 404.
        Assert.False((await f.GetAsync<TableBillLookupResponse>($"TableBills/table/{PosFloor.Outlet}/no-such-table")).HasActiveOrder);
        Assert.Equal(bill.Items.Count, (await f.GetAsync<TableBillDto>($"TableBills/{PosFloor.Outlet}/{order.Master_ID}")).Items.Count);
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Client.GetAsync($"/api/v1/TableBills/{PosFloor.Outlet}/{order.Master_ID + 1000000}")).StatusCode);

        var receipt = await f.GetAsync<List<ReceiptLineDto>>($"Receipts/{order.Master_ID}/lines");
        // The two burger rows become one receipt line of quantity 2 at 46.000, with the modifier
        // appended after a CRLF. Each line also carries its second-language name.
        Assert.Equal([new ReceiptLineDto("Burger\r\n+ Cheese", "برجر", 2, 46.000m), new ReceiptLineDto("Juice", "عصير", 1, 10.500m)], receipt);
    }

    // ─── P10: fees and tax ──────────────────────────────────────────────────

    [Fact]
    public async Task P10_FeesFromTheCloud_AndTaxRecalculatedOntoTheOrder()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // activeOnly defaults to true. The default list must equal the active subset of the full
        // list in the same order, and the full list must hold an inactive fee.
        var active = await f.GetAsync<List<RestaurantFeeDto>>("ExtraFees/GetRestaurantFees");
        var all = await f.GetAsync<List<RestaurantFeeDto>>("ExtraFees/GetRestaurantFees?activeOnly=false");
        Assert.NotEmpty(active);
        Assert.All(active, fee => Assert.True(fee.isActive));
        Assert.Equal(active.Select(a => a.Fee_ID), all.Where(a => a.isActive).Select(a => a.Fee_ID));
        Assert.Contains(all, fee => !fee.isActive);

        // Two fees in the shape Extra_Fees_Json stores: 2.1 at 5% and 2 at 0%.
        const string fees = """{"fees":[{"taxCategory":"Standard Rated","resolvedTaxPercentage":5,"amountExcludingVat":2,"vatAmount":0.1,"amountIncludingVat":2.1},{"taxCategory":"Zero Rated","resolvedTaxPercentage":0,"amountExcludingVat":2,"vatAmount":0,"amountIncludingVat":2}]}""";
        // Three juice units give an item total of 31.5, which the recalculation below reports
        // back.
        var order = await f.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails", new
        {
            Order_Kind = 3, Waiter_Name = f.Waiter, Delivery_Charges = 5m, Discount = 1.5m, Extra_Fees_Json = fees, Items = new[] { f.JuiceLine(3) }
        });
        // Items, delivery less discount: 35.00 with 5% VAT inside (33.33 + 1.67), then the fees as split.
        Assert.Equal(39.10m, order.Value_Net);

        // Recalculates at 15% with three decimals. original_Value_Grand is the three juices, 3 ×
        // 10.5 = 31.5.
        var recalc = await f.PostAsync<JsonElement>($"ExtraFees/TestRecalculateOrderTax?Master_ID={order.Master_ID}&VAT_Percentage=15&Currency_Decimals=3", new { });
        // 35.000 at 15%: 30.435 + 4.565; the fees keep their own 5% and 0% lines: 34.435 + 4.665 = 39.100.
        Assert.Equal((31.5m, 4.665m, 34.435m), (recalc.GetProperty("original_Value_Grand").GetDecimal(),
            recalc.GetProperty("new_Tax_VAT").GetDecimal(), recalc.GetProperty("new_Value_Net_Without_VAT").GetDecimal()));
        var row = (await f.RowsAsync("SELECT Tax_VAT, Value_Net, Value_Net_Without_VAT, Tax_Summary_Json FROM OrdersMaster WHERE Master_ID = @M AND Outlet_ID = @O",
            ("@M", order.Master_ID), ("@O", PosFloor.Outlet))).Single();
        // The new figures are written to the order row, and Value_Net stays at 39.100.
        Assert.Equal(new object[] { 4.665m, 39.100m, 34.435m }, row.Take(3));
        var summary = PosFloor.Json((string)row[3]);
        // The stored summary records the requested 3 decimals and three tax lines.
        Assert.Equal((3, 3), (summary.GetProperty("currencyDecimals").GetInt32(), summary.GetProperty("lines").GetArrayLength()));
    }

    // ─── Rules ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Counters_IssueTheNextIds_AndTheSequenceWrapsAfter1000()
    {
        var f = await PosFloor.SetUpAsync(_api);
        // A new outlet id with its own counters, so the issued values are known exactly: master
        // 41, sequence 999, detail 7 and RTP 0.
        long outlet = PosFloor.NewId();
        await f.SqlAsync(@"
            INSERT INTO OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (@C, @R, @O, N'OrdersMaster_ID', 41);
            INSERT INTO OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (@C, @R, @O, N'OrdersMaster_Seq', 999);
            INSERT INTO OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (@C, @R, @O, N'OrdersDetail_ID', 7);
            INSERT INTO OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (@C, @R, @O, N'RTP_ID', 0);",
            ("@C", PosFloor.Customer), ("@R", PosFloor.Restaurant), ("@O", outlet));

        var issued = new List<(long, long)>();
        // Two orders of two juice units each: the first takes details 8 and 9, the second 10 and
        // 11.
        for (int i = 0; i < 2; i++)
        {
            var o = await f.PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails",
                new { Outlet_ID = outlet, Order_Kind = 2, Waiter_Name = f.Waiter, Items = new[] { f.JuiceLine(2) } });
            issued.Add((o.Master_ID, o.Order_Seq));
            Assert.Equal([8L + 2 * i, 9L + 2 * i], o.CreatedDetailIDs);
        }
        // Master ids are 42 and 43. The sequence goes from 999 to 1000, then wraps to 1 instead of
        // 1001.
        Assert.Equal([(42L, 1000L), (43L, 1L)], issued);
        var counters = await f.CountersAsync(outlet);
        // The counters end on the last issued values 43, 1 and 11, with RTP_ID at 2 after two
        // orders.
        Assert.Equal((43L, 1L, 11L, 2L), (counters["OrdersMaster_ID"], counters["OrdersMaster_Seq"], counters["OrdersDetail_ID"], counters["RTP_ID"]));
    }

    [Theory]
    // Items, delivery less discount carry the VAT inside: the exclusive part is rounded to the
    // currency and the VAT is the rest.
    [InlineData(20.0, 2.5, 0.0, 5.0, 3, 21.429, 1.071)]
    [InlineData(10.0, 1.0, 12.0, 5.0, 2, 0, 0)]
    [InlineData(10.005, 0.0, 0.0, 0.0, 2, 10.01, 0)]
    public void TaxCalculator_SplitsTheInclusiveTotal_RoundedToTheCurrency(double grand, double delivery, double discount, double rate, int decimals, double excl, double vat)
    {
        // Case one: 20 + 2.5 − 0 = 22.5, and 22.5 / 1.05 = 21.42857 rounds to 21.429, leaving VAT
        // 1.071. Case two: 10 + 1 − 12 = −1, which gives 0 and 0. Case three: 10.005 at 0% to two
        // places gives 10.01, so a midpoint rounds away from zero.
        var tax = TaxCalculatorHelper.Calculate(new OrderTaxContext
        {
            ValueGrand = (decimal)grand, DeliveryCharges = (decimal)delivery, Discount = (decimal)discount,
            OutletVATPercentage = (decimal)rate, CurrencyDecimals = decimals
        }, null);
        // In every row the inclusive total is the exclusive part plus the VAT.
        Assert.Equal(((decimal)excl, (decimal)vat, (decimal)excl + (decimal)vat), (tax.TotalVATExclusive, tax.VATTax, tax.TotalNetInclusive));
        // There is one line, Standard Rated for a positive rate and Zero Rated for 0%, even when
        // the base is zero as in case two.
        Assert.Equal(rate > 0 ? "Standard Rated" : "Zero Rated", tax.Lines.Single().TaxCategory);
    }

    [Fact]
    public void TaxCalculator_AddsExclusiveFeesToTheirCategoryLine()
    {
        // 21 at 5% splits into 20 + 1. The lowercase standard rated fee joins that line, so
        // categories match regardless of case: 20 + 10 = 30 exclusive and 1 + 0.5 = 1.5 VAT. The
        // exempt fee keeps its own line at 3 with no VAT.
        var tax = TaxCalculatorHelper.Calculate(new OrderTaxContext { ValueGrand = 21m, OutletVATPercentage = 5m, CurrencyDecimals = 2 },
        [
            new TaxFeeInput { TaxCategory = "standard rated", ResolvedTaxPercentage = 5m, AmountExcludingVAT = 10m, VATAmount = 0.5m, AmountIncludingVAT = 10.5m },
            new TaxFeeInput { TaxCategory = "Exempt", ResolvedTaxPercentage = 0m, TaxExemptionReasonCode = "VATEX-1", AmountExcludingVAT = 3m, AmountIncludingVAT = 3m }
        ]);
        Assert.Equal([("Standard Rated", 30m, 1.5m), ("Exempt", 3m, 0m)], tax.Lines.Select(l => (l.TaxCategory, l.AmountExcludingVAT, l.VATAmount)));
        // 33 + 1.5 = 34.5, which the summary JSON repeats as totalIncludingVat.
        Assert.Equal((33m, 1.5m, 34.5m), (tax.TotalVATExclusive, tax.VATTax, tax.TotalNetInclusive));
        Assert.Equal(34.5m, PosFloor.Json(tax.TaxSummaryJson).GetProperty("totalIncludingVat").GetDecimal());
    }

    [Theory]
    // A missing required id is refused by model validation, naming the field; a zero id by the
    // action's own check, with its message.
    [InlineData("GET", "KDS/GetOrdersCountForStation", "Station_ID", null)]
    [InlineData("GET", "KDS/GetOrdersMastersForStation?Station_ID=0", null, "Invalid Station_ID")]
    [InlineData("FORM", "KDS/RegisterOrdersDetailsAsServed|Details_IDs=a,b", null, "No valid Detail_IDs provided")]
    [InlineData("FORM", "KDS/RegisterMasterAsServedForPackaging|Master_ID=0", null, "Invalid Master_ID")]
    [InlineData("JSON", "WaiterPad/AddItemsToOrder|{\"User_Name\":\"w\",\"Items\":[{\"Menu_Item_ID\":1}]}", null, "Invalid Master_ID")]
    [InlineData("GET", "MenuManagement/GetMenuItemDetails?Item_ID=0", null, "Invalid Item_ID")]
    [InlineData("GET", "TableBills/1/0", null, "Outlet_ID and Master_ID must be positive.")]
    [InlineData("GET", "Receipts/0/lines", null, "Invalid Master_ID")]
    [InlineData("JSON", "ExtraFees/TestRecalculateOrderTax|{}", "Master_ID", "Invalid Parameter")]
    public async Task RequestWithoutAnId_IsRefused(string kind, string request, string? field, string? detail)
    {
        // Each request string is a path plus an optional body after |. ElementAtOrDefault gives
        // null for GET rows, which have no body.
        var (path, body) = (request.Split('|')[0], request.Split('|').ElementAtOrDefault(1));
        // FORM bodies are a single name=value pair sent as a form. Any other kind sends the body
        // raw as JSON.
        var response = kind switch
        {
            "GET" => await _api.Client.GetAsync("/api/v1/" + path),
            "FORM" => await _api.Client.PostAsync("/api/v1/" + path, PosFloor.Form((body!.Split('=')[0], body.Split('=')[1]))),
            _ => await _api.Client.PostAsync("/api/v1/" + path, new StringContent(body!, System.Text.Encoding.UTF8, "application/json"))
        };
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var problem = PosFloor.Json(await response.Content.ReadAsStringAsync());
        // field is looked up in the validation errors object and detail is compared with the
        // problem's detail text. The last row checks both.
        if (field != null) Assert.True(problem.GetProperty("errors").TryGetProperty(field, out _), problem.ToString());
        if (detail != null) Assert.Equal(detail, problem.GetProperty("detail").GetString());
    }
}
