/*
 * Exposes kitchen display endpoints that list a tenant's active kitchen stations, count and list
 * order masters and order details for one station or for packaging, and mark order detail rows as
 * served. Read endpoints other than the station list only validate IDs and build an
 * OrderMasterFilterCriteria or OrderDetailFilterCriteria, then leave the query to
 * OrdersFetcherHelper with null tenant IDs passed through unchanged. The station list and the
 * three write endpoints run SQL directly against AppConfig.POSConnString and replace missing
 * Customer_ID, Restaurant_ID and Outlet_ID values with the configured ones. Each action opens its
 * own connection and shares no state with the others. Every action catches any exception, prints
 * it with DebugHelper and returns ApiResultHelper.ServerError, so no exception escapes to the
 * pipeline.
 */
using System.ComponentModel.DataAnnotations;
using KdsActionResultDto = Jasmine.Outlet.Core.DTOs.KdsActionResultDto;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Controllers;

public class KDSController : BaseApiController
{
    /// <summary>
    /// Returns the active stations for one customer, restaurant and outlet, sorted by name. If no
    /// row matches, the result is an empty list with status 200, not an error.
    /// </summary>
    [HttpGet("GetKitchenStations")]
    [ProducesResponseType(typeof(List<KitchenStationDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetKitchenStations([FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            // Each missing ID falls back to configuration on its own. For example, a request with
            // only Outlet_ID=5 queries the configured customer and restaurant with outlet 5.
            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
            long outletId = Outlet_ID ?? AppConfig.Outlet_ID;

            var stations = new List<KitchenStationDto>();

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();

                // Because the WHERE clause keeps only rows with isActive = 1, every IsActive value
                // read back below is true.
                string sql = @"
                    SELECT Station_ID, Station_Name, isActive
                    FROM KitchenStations
                    WHERE Customer_ID = @Customer_ID 
                      AND Restaurant_ID = @Restaurant_ID 
                      AND Outlet_ID = @Outlet_ID 
                      AND isActive = 1
                    ORDER BY Station_Name";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("Customer_ID", customerId);
                    command.Parameters.AddWithValue("Restaurant_ID", restaurantId);
                    command.Parameters.AddWithValue("Outlet_ID", outletId);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The ordinals follow the SELECT column order: 0 is Station_ID, 1 is
                            // Station_Name and 2 is isActive, so reordering the SELECT breaks
                            // these reads. A NULL Station_Name makes GetString throw, which sends
                            // the request down the 500 path. The single name column fills both the
                            // PL and SL fields.
                            string stationName = reader.GetString(1);
                            stations.Add(new KitchenStationDto
                            {
                                Station_ID = reader.GetInt64(0),
                                Station_Name_PL = stationName,
                                Station_Name_SL = stationName,
                                IsActive = reader.GetBoolean(2)
                            });
                        }
                    }
                }
            }

            return Ok(stations);
        }
        catch (Exception ex)
        {
            // Prints the full exception, including the stack trace, before ApiResultHelper builds
            // the error response.
            DebugHelper.Print($"CRITICAL ERROR in GetKitchenStations: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Counts orders for one station. The tenant IDs go to OrdersFetcherHelper still nullable, so
    /// any fallback to configuration happens inside the helper, not here.
    /// </summary>
    [HttpGet("GetOrdersCountForStation")]
    [ProducesResponseType(typeof(KdsOrderCountDto), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersCountForStation([FromQuery, Required] long Station_ID, [FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            // [Required] on a non-nullable long does not reject 0 or negative values, so this
            // explicit check is what produces the 400 for them.
            if (Station_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Station_ID");

            int count = await OrdersFetcherHelper.GetOrdersCountForStationAsync(Station_ID, Customer_ID, Restaurant_ID, Outlet_ID);
            return Ok(new KdsOrderCountDto { Qty = count });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersCountForStation: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// No station is involved here, so there is no ID to validate and no 400 path. Only the
    /// helper's result or the catch block can answer.
    /// </summary>
    [HttpGet("GetOrdersCountForPackaging")]
    [ProducesResponseType(typeof(KdsOrderCountDto), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersCountForPackaging([FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            int count = await OrdersFetcherHelper.GetOrdersCountForPackagingAsync(Customer_ID, Restaurant_ID, Outlet_ID);
            return Ok(new KdsOrderCountDto { Qty = count });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersCountForPackaging: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Lists order masters filtered by station. Only Station_ID and the tenant IDs are set on the
    /// criteria, so any other filtering is left to FetchOrdersMastersAsync.
    /// </summary>
    [HttpGet("GetOrdersMastersForStation")]
    [ProducesResponseType(typeof(List<OrderMasterDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersMastersForStation([FromQuery, Required] long Station_ID, [FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            if (Station_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Station_ID");

            var criteria = new OrderMasterFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Station_ID = Station_ID
            };

            var orders = await OrdersFetcherHelper.FetchOrdersMastersAsync(criteria);
            return Ok(orders);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersMastersForStation: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Packaging view of masters. No Station_ID is set, and OnlyWithUnservedItems is the only flag
    /// that narrows the list.
    /// </summary>
    [HttpGet("GetOrdersMastersForPackaging")]
    [ProducesResponseType(typeof(List<OrderMasterDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersMastersForPackaging([FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            var criteria = new OrderMasterFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                OnlyWithUnservedItems = true
            };

            var orders = await OrdersFetcherHelper.FetchOrdersMastersAsync(criteria);
            return Ok(orders);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersMastersForPackaging: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Lists the details of one master restricted to one station. Both IDs must be positive, and if
    /// either is 0 or negative the request returns 400 before any fetch.
    /// </summary>
    [HttpGet("GetOrdersDetailsForStation")]
    [ProducesResponseType(typeof(List<OrderDetailDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersDetailsForStation([FromQuery, Required] long Master_ID, [FromQuery, Required] long Station_ID, [FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            if (Master_ID <= 0 || Station_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID or Station_ID");

            var criteria = new OrderDetailFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Master_ID = Master_ID,
                Station_ID = Station_ID
            };

            var details = await OrdersFetcherHelper.FetchOrdersDetailsAsync(criteria);
            return Ok(details);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersDetailsForStation: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Same as the station variant, but Station_ID is left unset, so the details of the master are
    /// not narrowed by station.
    /// </summary>
    [HttpGet("GetOrdersDetailsForPackaging")]
    [ProducesResponseType(typeof(List<OrderDetailDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetOrdersDetailsForPackaging([FromQuery, Required] long Master_ID, [FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            if (Master_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID");

            var criteria = new OrderDetailFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Master_ID = Master_ID
            };

            var details = await OrdersFetcherHelper.FetchOrdersDetailsAsync(criteria);
            return Ok(details);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersDetailsForPackaging: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Sets no Master_ID, so the result spans all masters for the station. OnlySent and
    /// OnlyUnserved are both set here, unlike the per-master station endpoint.
    /// </summary>
    [HttpGet("GetAllOrdersDetailsForStation")]
    [ProducesResponseType(typeof(List<OrderDetailDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetAllOrdersDetailsForStation([FromQuery, Required] long Station_ID,  [FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            if (Station_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Station_ID");

            var criteria = new OrderDetailFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Station_ID = Station_ID,
                OnlySent = true,
                OnlyUnserved = true
            };

            var details = await OrdersFetcherHelper.FetchOrdersDetailsAsync(criteria);
            return Ok(details);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetAllOrdersDetailsForStation: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Sets no Master_ID, no Station_ID, and neither OnlySent nor OnlyUnserved. The only narrowing
    /// flag is OnlyMastersWithUnservedItems, which is a different criterion from the one the
    /// station variant uses.
    /// </summary>
    [HttpGet("GetAllOrdersDetailsForPackaging")]
    [ProducesResponseType(typeof(List<OrderDetailDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetAllOrdersDetailsForPackaging([FromQuery] long? Customer_ID = null, [FromQuery] long? Restaurant_ID = null, [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            var criteria = new OrderDetailFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                OnlyMastersWithUnservedItems = true
            };

            var details = await OrdersFetcherHelper.FetchOrdersDetailsAsync(criteria);
            return Ok(details);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetAllOrdersDetailsForPackaging: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Marks the listed detail rows as served inside one transaction and reports how many rows the
    /// UPDATE statements touched in total.
    /// </summary>
    [HttpPost("RegisterOrdersDetailsAsServed")]
    [ProducesResponseType(typeof(KdsActionResultDto), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> RegisterOrdersDetailsAsServed([FromForm, Required] string Details_IDs, [FromForm] long? Customer_ID = null, [FromForm] long? Restaurant_ID = null, [FromForm] long? Outlet_ID = null)
    {
        try
        {
            // Rejects an empty or whitespace-only Details_IDs value before any parsing, returning
            // 400.
            if (string.IsNullOrWhiteSpace(Details_IDs))
                return ApiResultHelper.BadRequest(HttpContext, "Missing Details_IDs");

            // The fallback to configuration matters here because these IDs scope the UPDATE. A
            // detail ID that belongs to another tenant scope matches no row and adds 0 to the
            // count.
            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
            long outletId = Outlet_ID ?? AppConfig.Outlet_ID;

            // Parse Details_IDs
            var idList = Details_IDs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => long.TryParse(s, out _))
                .Select(long.Parse)
                .ToList();

            // Parsing drops blank and non-numeric tokens without an error. For example, "12, x,,34
            // " yields [12, 34]. A 400 is returned only when nothing parses. Duplicates are kept,
            // so "5,5" runs the update twice for row 5.
            if (!idList.Any())
                return ApiResultHelper.BadRequest(HttpContext, "No valid Detail_IDs provided");

            // Sums the rows matched for each ID. The UPDATE has no isServed = 0 condition, so rows
            // that were already served are counted again; "5,5" on an existing row gives 2.
            int totalUpdated = 0;

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // The transaction makes the loop all or nothing: either every listed ID is marked
                // served, or none is.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        string sql = @"
                            UPDATE OrdersDetails 
                            SET isServed = 1 
                            WHERE Customer_ID = @Customer_ID 
                              AND Restaurant_ID = @Restaurant_ID 
                              AND Outlet_ID = @Outlet_ID 
                              AND Detail_ID = @Detail_ID";

                        // The command is enlisted in the transaction explicitly, because SqlClient
                        // rejects executing a command on a connection that has a pending local
                        // transaction unless the command is assigned to it.
                        using (var command = new SqlCommand(sql, connection, transaction))
                        {
                            command.Parameters.AddWithValue("Customer_ID", customerId);
                            command.Parameters.AddWithValue("Restaurant_ID", restaurantId);
                            command.Parameters.AddWithValue("Outlet_ID", outletId);
                            // The Detail_ID parameter is created once with an explicit BigInt
                            // type, and only its Value changes on each pass of the loop, so one
                            // command serves every ID.
                            var pDetailId = command.Parameters.Add("Detail_ID", System.Data.SqlDbType.BigInt);

                            foreach (var id in idList)
                            {
                                pDetailId.Value = id;
                                totalUpdated += await command.ExecuteNonQueryAsync();
                            }
                        }

                        // The commit happens only after every ID has been processed. Until then no
                        // served flag is visible to other connections, subject to the database
                        // isolation level.
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // Rolls back the updates already made for earlier IDs, then rethrows so
                        // the outer catch logs the error and returns the server error response.
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }

            // Status is "OK" even when totalUpdated is 0, for example when no ID matched this
            // tenant scope. Callers must read AffectedCount to know whether anything changed.
            return Ok(new KdsActionResultDto
            {
                Status = "OK",
                Message = $"{totalUpdated} item(s) marked as served successfully",
                AffectedCount = totalUpdated
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in RegisterOrdersDetailsAsServed: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Marks as served the unserved rows of one master whose Item_ID appears in
    /// MenusItemsInStations for the given station. Detail rows for items mapped to other stations
    /// are left untouched.
    /// </summary>
    [HttpPost("RegisterMasterAsServedForStation")]
    [ProducesResponseType(typeof(KdsActionResultDto), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> RegisterMasterAsServedForStation([FromForm, Required] long Master_ID, [FromForm, Required] long Station_ID, [FromForm] long? Customer_ID = null, [FromForm] long? Restaurant_ID = null, [FromForm] long? Outlet_ID = null)
    {
        try
        {
            if (Master_ID <= 0 || Station_ID <= 0)
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID or Station_ID");

            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
            long outletId = Outlet_ID ?? AppConfig.Outlet_ID;

            int affectedCount = 0;

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // The station mapping subquery filters on Customer_ID, Restaurant_ID and
                // Station_ID only, while the outer UPDATE also filters on Outlet_ID. The isServed
                // = 0 condition makes a repeated call affect 0 rows. A single UPDATE statement
                // runs atomically, so no explicit transaction is opened.
                string sql = @"
                    UPDATE OrdersDetails 
                    SET isServed = 1 
                    WHERE Customer_ID = @Customer_ID 
                      AND Restaurant_ID = @Restaurant_ID 
                      AND Outlet_ID = @Outlet_ID 
                      AND Master_ID = @Master_ID 
                      AND Item_ID IN (
                          SELECT Item_ID 
                          FROM MenusItemsInStations 
                          WHERE Customer_ID = @Customer_ID 
                            AND Restaurant_ID = @Restaurant_ID 
                            AND Station_ID = @Station_ID
                      ) 
                      AND isServed = 0";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("Customer_ID", customerId);
                    command.Parameters.AddWithValue("Restaurant_ID", restaurantId);
                    command.Parameters.AddWithValue("Outlet_ID", outletId);
                    command.Parameters.AddWithValue("Master_ID", Master_ID);
                    // Customer_ID and Restaurant_ID are each bound once and used in both the outer
                    // WHERE clause and the subquery.
                    command.Parameters.AddWithValue("Station_ID", Station_ID);

                    // ExecuteNonQueryAsync returns the number of rows the UPDATE changed. Because
                    // of the isServed filter, this counts only rows that were newly marked served.
                    affectedCount = await command.ExecuteNonQueryAsync();
                }
            }

            // Returns "OK" with AffectedCount 0 when the master does not exist, has no items at
            // this station, or is already fully served.
            return Ok(new KdsActionResultDto
            {
                Status = "OK",
                Message = $"Master {Master_ID} items for station {Station_ID} registered as served",
                AffectedCount = affectedCount
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in RegisterMasterAsServedForStation: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Marks every unserved detail row of one master as served, with no station restriction.
    /// </summary>
    [HttpPost("RegisterMasterAsServedForPackaging")]
    [ProducesResponseType(typeof(KdsActionResultDto), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> RegisterMasterAsServedForPackaging([FromForm, Required] long Master_ID, [FromForm] long? Customer_ID = null, [FromForm] long? Restaurant_ID = null, [FromForm] long? Outlet_ID = null)
    {
        try
        {
            if (Master_ID <= 0)
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID");

            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
            long outletId = Outlet_ID ?? AppConfig.Outlet_ID;

            int affectedCount = 0;

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // The isServed = 0 condition means only rows that change are counted. A second
                // call for the same master returns AffectedCount 0.
                string sql = @"
                    UPDATE OrdersDetails 
                    SET isServed = 1 
                    WHERE Customer_ID = @Customer_ID 
                      AND Restaurant_ID = @Restaurant_ID 
                      AND Outlet_ID = @Outlet_ID 
                      AND Master_ID = @Master_ID 
                      AND isServed = 0";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("Customer_ID", customerId);
                    command.Parameters.AddWithValue("Restaurant_ID", restaurantId);
                    command.Parameters.AddWithValue("Outlet_ID", outletId);
                    command.Parameters.AddWithValue("Master_ID", Master_ID);

                    affectedCount = await command.ExecuteNonQueryAsync();
                }
            }

            // As with the station variant, the status text does not vary with the count, so
            // AffectedCount is the only signal of whether anything was updated.
            return Ok(new KdsActionResultDto
            {
                Status = "OK",
                Message = $"Master {Master_ID} registered as served for packaging",
                AffectedCount = affectedCount
            });
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in RegisterMasterAsServedForPackaging: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }
}
