/*
 * Builds one dining floor per test run and drives the LocalAPI against it. SetUpAsync writes a
 * section, a table, a grill station, a bar station and the item-to-station links straight into
 * SQL, using ids from a shared counter. BurgerLine and JuiceLine produce order lines that
 * OpenOrderAsync posts as a dine-in order on that table. GetAsync and PostAsync fail the test on
 * any non-success status. SqlAsync and RowsAsync open a fresh connection from the POSConnString
 * setting on every call, so they need no setup order beyond a configured fixture.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jasmine.Tests.LocalApi;
using JasmineLocalAPI.DTOs;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Jasmine.Tests.OrdersAndKds;

/// <summary>
/// What the POS writes and no route does (a section with a table, a grill and a bar station, the
/// items each prepares), put into the schema's tables through the SQL Server stand-in with ids of
/// this run, and the LocalAPI calls the tests make over HTTP.
/// </summary>
public sealed class PosFloor
{
    /// <summary>
    /// Seeds ids from the current Unix seconds modulo 1,000,000, times 1000 (multiplication and
    /// modulo run left to right). At 1,700,123,456 seconds the seed is 123,456,000 and the first id
    /// is 123,456,001, so runs started in different seconds begin at least 1000 apart within that
    /// cycle.
    /// </summary>
    private static long _next = DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1_000_000 * 1000;

    /// <summary>
    /// The atomic increment keeps tests running in parallel from ever receiving the same id.
    /// </summary>
    public static long NewId() => Interlocked.Increment(ref _next);

    /// <summary>
    /// Every inserted row and counter query uses these fixed tenant keys; only the per-floor ids
    /// vary.
    /// </summary>
    public const long Customer = 1001, Restaurant = 1, Outlet = 1;

    private readonly LocalApiFixture _api;
    /// <summary>
    /// Property initializers run in declaration order before the constructor body, so each floor
    /// takes eight consecutive ids.
    /// </summary>
    public long Section { get; } = NewId();
    public long Table { get; } = NewId();
    public string TableName { get; }
    public long Grill { get; } = NewId();
    public long Bar { get; } = NewId();
    public long Burger { get; } = NewId();
    public long Juice { get; } = NewId();
    public string Waiter { get; } = "waiter-" + NewId();

    private PosFloor(LocalApiFixture api)
    {
        _api = api;
        // Table is already assigned by its initializer here, so the name matches the id.
        TableName = "T-" + Table;
    }

    public static async Task<PosFloor> SetUpAsync(LocalApiFixture api)
    {
        var f = new PosFloor(api);
        // Six inserts run as one batch with named parameters. If any statement throws, the
        // exception propagates and no floor is returned.
        await f.SqlAsync(@"
            INSERT INTO DinnerSections (Customer_ID, Restaurant_ID, Outlet_ID, Section_ID, Section_Name, isActive) VALUES (@C, @R, @O, @Section, @Name, 1);
            INSERT INTO DinnerTables (Customer_ID, Restaurant_ID, Outlet_ID, DT_ID, DT_Name, Section_ID, DT_Seats, isActive, isOccupied) VALUES (@C, @R, @O, @Table, @TableName, @Section, 4, 1, 0);
            INSERT INTO KitchenStations (Customer_ID, Restaurant_ID, Outlet_ID, Station_ID, Station_Name, isActive) VALUES (@C, @R, @O, @Grill, @GrillName, 1);
            INSERT INTO KitchenStations (Customer_ID, Restaurant_ID, Outlet_ID, Station_ID, Station_Name, isActive) VALUES (@C, @R, @O, @Bar, @BarName, 1);
            INSERT INTO MenusItemsInStations (Customer_ID, Restaurant_ID, Item_ID, Station_ID) VALUES (@C, @R, @Burger, @Grill);
            INSERT INTO MenusItemsInStations (Customer_ID, Restaurant_ID, Item_ID, Station_ID) VALUES (@C, @R, @Juice, @Bar);",
            ("@C", Customer), ("@R", Restaurant), ("@O", Outlet), ("@Section", f.Section), ("@Name", "Hall " + f.Section),
            ("@Table", f.Table), ("@TableName", f.TableName), ("@Grill", f.Grill), ("@GrillName", "Grill " + f.Grill),
            ("@Bar", f.Bar), ("@BarName", "Bar " + f.Bar), ("@Burger", f.Burger), ("@Juice", f.Juice));
        return f;
    }

    // ─── Order lines ────────────────────────────────────────────────────────

    /// <summary>Burger at 23.000 with VAT (21.905 without), with cheese.</summary>
    public object BurgerLine(int qty) => new
    {
        Menu_Item_ID = Burger, Menu_Item_Name_PL = "Burger", Menu_Item_Name_SL = "برجر", Ordered_Item_Qty = qty,
        Ordered_Item_Price = 21.905m, Ordered_Item_TaxedPrice = 23.000m, Ordered_Item_AddOns_Names_PL = "Cheese"
    };

    /// <summary>Juice at 10.500 with VAT (10.000 without).</summary>
    public object JuiceLine(int qty) => new
    {
        Menu_Item_ID = Juice, Menu_Item_Name_PL = "Juice", Menu_Item_Name_SL = "عصير", Ordered_Item_Qty = qty,
        Ordered_Item_Price = 10.000m, Ordered_Item_TaxedPrice = 10.500m
    };

    /// <summary>WaiterPad CreateOrderWithDetails: a dine-in order on this floor's table.</summary>
    public Task<OrderOperationResultDto> OpenOrderAsync(params object[] lines)
        => PostAsync<OrderOperationResultDto>("WaiterPad/CreateOrderWithDetails",
            new { DT_ID = Table.ToString(), Order_Kind = 1, Waiter_Name = Waiter, Items = lines });

    // ─── HTTP and SQL ───────────────────────────────────────────────────────

    public async Task<T> GetAsync<T>(string path)
    {
        // Every path is relative to the /api/v1/ prefix.
        var response = await _api.Client.GetAsync("/api/v1/" + path);
        // The failure message includes the response body, so server errors show in the test
        // output.
        Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
        // The null-forgiving operator only silences the compiler; a JSON null body still yields
        // null.
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public async Task<T> PostAsync<T>(string path, object body)
    {
        // A body that is already HttpContent, such as one built by Form, is sent unchanged; any
        // other object is serialized to JSON.
        var response = await _api.Client.PostAsync("/api/v1/" + path,
            body as HttpContent ?? JsonContent.Create(body));
        Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Each value is converted with ToString, so decimals follow the current culture's format.
    /// </summary>
    public static FormUrlEncodedContent Form(params (string Name, object Value)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value.ToString()!)));

    public async Task<int> SqlAsync(string sql, params (string Name, object Value)[] parameters)
    {
        // Each call uses its own connection, which is disposed when the method returns.
        await using var connection = new SqlConnection(_api.Configuration.GetConnectionString("POSConnString"));
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);
        // AddWithValue infers the SQL type from the CLR type; for example, a long binds as bigint.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        // Returns the number of affected rows reported for the whole batch.
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>The rows of a query, column by column.</summary>
    public async Task<List<object[]>> RowsAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqlConnection(_api.Configuration.GetConnectionString("POSConnString"));
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            // GetValues fills the columns in select order; SQL NULLs arrive as DBNull.Value.
            reader.GetValues(row);
            rows.Add(row);
        }
        // A query with no rows returns an empty list, not null.
        return rows;
    }

    /// <summary>The outlet's counter values by kind.</summary>
    public async Task<Dictionary<string, long>> CountersAsync(long outlet = Outlet)
        => (await RowsAsync("SELECT Counter_Kind, Counter_Value FROM OutletsCounters WHERE Customer_ID = @C AND Restaurant_ID = @R AND Outlet_ID = @O",
                ("@C", Customer), ("@R", Restaurant), ("@O", outlet)))
            .ToDictionary(r => (string)r[0], r => (long)r[1]);

    /// <summary>
    /// Malformed text throws JsonException.
    /// </summary>
    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
}
