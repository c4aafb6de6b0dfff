/*
 * Unit tests that fix the expected behaviour of the outlet helpers without a server. They cover
 * currency formatting by minor unit and language, rewriting a server address from partial input,
 * grouping and lateness of KDS order details, and licence status when no licence code is set.
 */
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;
using Jasmine.Outlet.Core.Services;

namespace Jasmine.Tests.OutletCore;

public class OutletCoreTests
{
    [Fact]
    public void L8_currency_uses_minor_unit_and_the_language_symbol()
    {
        // Three decimals come from the minor unit, and language "ar" selects the second symbol,
        // placed after the amount with a thousands separator.
        Assert.Equal("1,234.500 د.ب", CurrencyFormatter.FormatWithCurrency(1234.5m, 3, "BHD", "د.ب", "ar"));
        // With "en" the first symbol is used even though a second one is given.
        Assert.Equal("1,234.50 QR", CurrencyFormatter.FormatWithCurrency(1234.5m, 2, "QR", "ر.ق", "en"));
        // Arabic with a blank SL symbol falls back to PL; "NA" prints no symbol.
        Assert.Equal("5.00 QR", CurrencyFormatter.FormatWithCurrency(5m, 2, "QR", " ", "ar"));
        Assert.Equal("5.00", CurrencyFormatter.FormatWithSymbol(5m, "NA"));
    }

    [Fact]
    public void L8_server_address_keeps_scheme_and_port_of_the_current_one()
    {
        // An address with no port is expected to get 5151 and keep its https scheme.
        Assert.Equal(("https", "pos.local", 5151), ServerEndpointHelper.ParseEndpoint("https://pos.local"));
        // Without a scheme, http is assumed and the given port is kept.
        Assert.Equal(("http", "10.0.0.7", 8080), ServerEndpointHelper.ParseEndpoint("10.0.0.7:8080"));
        Assert.Equal("http://10.0.0.25:8080/", ServerEndpointHelper.ApplyNewIpOrHost("http://10.0.0.7:8080/", "25"));
        // A host:port input replaces both host and port but keeps the current scheme.
        Assert.Equal("http://kitchen:9000/", ServerEndpointHelper.ApplyNewIpOrHost("http://10.0.0.7:8080/", "kitchen:9000"));
        // A full URL replaces everything and gains a trailing slash.
        Assert.Equal("https://x.example/api/", ServerEndpointHelper.ApplyNewIpOrHost("http://10.0.0.7:8080/", "https://x.example/api"));
        // Loopback addresses yield no subnet prefix.
        Assert.Null(ServerEndpointHelper.TryGetSubnetPrefix("127.0.0.1"));
    }

    [Fact]
    public void L7_grouping_drops_voided_merges_same_name_and_remarks_and_puts_served_last()
    {
        OrderDetailDto D(long id, string name, decimal qty, string? remarks = null, bool served = false, bool voided = false) =>
            new() { Master_ID = 9, Detail_ID = id, Displayed_Name_PL = name, Item_Qty = qty, Remarks = remarks, isServed = served, isVoided = voided };

        // Expected result: 1 and 2 merge because the trailing space is ignored (quantity 1 + 2 =
        // 3); 3 stays apart for its remark; served 4 moves last; voided 5 is dropped.
        var grouped = KdsOrderHelper.GroupOrderDetails(new[]
        {
            D(1, "Tea", 1), D(2, "Tea ", 2), D(3, "Tea", 1, "no sugar"), D(4, "Burger", 1, served: true), D(5, "Tea", 5, voided: true)
        });

        Assert.Equal(new[] { "1,2", "3", "4" }, grouped.Select(g => g.Details_IDs));
        Assert.Equal(new[] { 3m, 1m, 1m }, grouped.Select(g => g.Item_Qty));
        // The second-language name is never set, so it is expected to take the first-language
        // name.
        Assert.Equal("Tea", grouped[0].Displayed_Name_SL);
        Assert.True(grouped[2].isServed);
        Assert.Empty(KdsOrderHelper.GroupOrderDetails(null));
    }

    [Fact]
    public void L7_an_order_is_late_only_strictly_past_the_threshold()
    {
        // The half-minute margins around the 20-minute default keep these checks stable as the
        // clock moves during the test.
        Assert.False(KdsOrderHelper.IsOrderLate(DateTime.Now.AddMinutes(-20.5)));
        Assert.True(KdsOrderHelper.IsOrderLate(DateTime.Now.AddMinutes(-21.5)));
        Assert.True(KdsOrderHelper.IsOrderLate(DateTime.Now.AddMinutes(-6), 5));
        // A threshold of zero or less falls back to 20 minutes; no open time is never late.
        Assert.False(KdsOrderHelper.IsOrderLate(DateTime.Now.AddMinutes(-15), 0));
        Assert.False(KdsOrderHelper.IsOrderLate(default));
    }

    [Theory]
    [InlineData("")]
    [InlineData("na")]
    public async Task L5_without_a_licence_code_the_licence_is_invalid(string code)
    {
        // The stored status says Active, but a blank or "na" code must still be reported invalid.
        var settings = new OutletExample.InMemoryOutletSettings { LicenceCode = code, LicenceStatus = "Active" };
        var manager = new OutletLicenceManager(new JasmineLocalApiClient(), settings);

        var (status, desc) = manager.GetLicenceStatus();
        Assert.Equal("Invalid", status);
        Assert.Contains("Licence was not found!", desc);
        // The async check must return the same pair as the synchronous one.
        Assert.Equal(("Invalid", desc), await manager.CheckLicenceAsync());
        // Reporting the licence invalid must not overwrite the stored status.
        Assert.Equal("Active", settings.LicenceStatus);
    }
}
