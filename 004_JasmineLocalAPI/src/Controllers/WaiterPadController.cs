/*
 * Serves the waiter-pad HTTP API: it lists an outlet's active dinner tables, reads order headers
 * for a waiter and line items for an order, and creates or extends orders. Table listing queries
 * SQL Server directly through AppConfig.POSConnString, with ids falling back to AppConfig values.
 * Every other action validates its input, builds filter criteria or forwards the request body to
 * OrdersFetcherHelper or OrdersManagementHelper, and returns the helper's result as a 200. Invalid
 * input yields a 400 through ApiResultHelper, and any exception is printed with DebugHelper and
 * turned into a 500.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.DTOs;
using System.Data;

namespace JasmineLocalAPI.Controllers;

public class WaiterPadController : BaseApiController
{
    /// <summary>
    /// Returns all active dinner tables for a specific outlet, including their sections.
    /// </summary>
    /// <remarks>
    /// **Headers Required:**
    /// - `X-API-Key`: See README or config for value.
    /// 
    /// **Sample Request (All tables):**
    /// `GET /api/WaiterPad/GetListOfOutletTables`
    /// 
    /// **Sample Request (Available tables only):**
    /// `GET /api/WaiterPad/GetListOfOutletTables?OnlyAvailable=true`
    /// </remarks>
    /// <param name="OnlyAvailable">If true, only tables not currently marked as "isOccupied" are returned.</param>
    [HttpGet("GetListOfOutletTables")]
    [ProducesResponseType(typeof(List<DinnerTableDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetListOfOutletTables(
        [FromQuery] long? Customer_ID = null,
        [FromQuery] long? Restaurant_ID = null,
        [FromQuery] long? Outlet_ID = null,
        [FromQuery] bool OnlyAvailable = false)
    {
        try
        {
            // Each scope id falls back to its configured AppConfig value only when omitted from
            // the query. A call with no parameters lists tables for the configured outlet, while
            // an explicit value such as Outlet_ID=0 is used as given.
            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
            long outletId = Outlet_ID ?? AppConfig.Outlet_ID;

            List<DinnerTableDto> tables = new List<DinnerTableDto>();
            
            // Only the three scope ids enter as SQL parameters. The availability filter and the
            // ordering are fixed strings appended below, so no request text is concatenated into
            // the SQL. Section name and seats are wrapped in ISNULL so the reader's GetString and
            // Convert calls below get an empty string or 0 instead of DBNull.
            string sql = @"
                    SELECT DT.DT_ID, DT.DT_Name, DT.Section_ID, ISNULL(DS.Section_Name, '') AS Section_Name,
                           ISNULL(DT.DT_Seats, 0) AS DT_Seats, DT.isActive, DT.isOccupied
                    FROM DinnerTables DT
                    LEFT JOIN DinnerSections DS ON DT.Section_ID = DS.Section_ID
                    WHERE DT.Customer_ID = @Customer_ID 
                      AND DT.Restaurant_ID = @Restaurant_ID 
                      AND DT.Outlet_ID = @Outlet_ID 
                      AND DT.isActive = 1";
                
            if (OnlyAvailable)
            {
                // Appended before ORDER BY because the WHERE conditions must all precede the
                // ordering clause in the final statement.
                sql += " AND DT.isOccupied = 0";
            }
                
            // Sorting by section name then table name for a consistent UI layout
            sql += " ORDER BY DS.Section_Name, DT.DT_Name";

            // A fresh connection is opened for each request and disposed by the using blocks. The
            // ids are bound as BigInt to match the long values.
            using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    command.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    command.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Column ordinals follow the SELECT list order, so changing that list
                            // means updating these indexes. Convert.ToInt32 over GetValue accepts
                            // any numeric type the seats column has, whereas GetInt32 would
                            // require an exact int column.
                            tables.Add(new DinnerTableDto
                            {
                                DT_ID = reader.GetInt64(0),
                                DT_Name = reader.GetString(1),
                                Section_ID = reader.GetInt64(2),
                                Section_Name = reader.GetString(3),
                                DT_Seats = Convert.ToInt32(reader.GetValue(4)),
                                IsActive = reader.GetBoolean(5),
                                IsOccupied = reader.GetBoolean(6)
                            });
                        }
                    }
                }
            }

            // An outlet with no matching tables returns 200 with an empty list, not a 404.
            return Ok(tables);
        }
        catch (Exception ex)
        {
            // Every action in this controller prints the full exception and hands it to
            // ApiResultHelper.ServerError. Unlike ReceiptsController, no filter skips requests the
            // client has already aborted.
            DebugHelper.Print($"CRITICAL ERROR in GetListOfOutletTables: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Returns order headers for a specific server/user.
    /// </summary>
    /// <remarks>
    /// **Headers Required:**
    /// - `X-API-Key`: See README or config for value.
    /// 
    /// **Sample Request:**
    /// `GET /api/WaiterPad/GetOrdersMastersForUser?User_Name=John&amp;Status=Open`
    /// </remarks>
    /// <param name="User_Name">The login/waiter name to filter by.</param>
    /// <param name="Status">Options: "Open", "Closed", "Cancelled", "All". Default: "Open".</param>
    [HttpGet("GetOrdersMastersForUser")]
    [ProducesResponseType(typeof(List<OrderMasterDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetOrdersMastersForUser(
        [FromQuery][Required] string User_Name,
        [FromQuery] string Status = "Open",
        [FromQuery] long? Customer_ID = null,
        [FromQuery] long? Restaurant_ID = null,
        [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            // Blank or whitespace-only names get a 400. Any other name is trimmed below, so " John
            // " filters as "John".
            if (string.IsNullOrWhiteSpace(User_Name))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing User_Name parameter");
            }

            // Scope ids stay null here when omitted, leaving any defaulting to
            // OrdersFetcherHelper. Status "All" in any casing becomes a null Financial_Status. Any
            // other text, e.g. "open" or "Paid", is passed through unchanged and unchecked.
            OrderMasterFilterCriteria criteria = new OrderMasterFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Waiter_Name = User_Name.Trim(),
                Financial_Status = string.Equals(Status, "All", StringComparison.OrdinalIgnoreCase) ? null : Status
            };

            List<OrderMasterDto> result = await OrdersFetcherHelper.FetchOrdersMastersAsync(criteria);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrdersMastersForUser: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Returns line items (food/drinks) for a specific bill/order.
    /// </summary>
    /// <remarks>
    /// **Headers Required:**
    /// - `X-API-Key`: See README or config for value.
    /// 
    /// **Sample Request:**
    /// `GET /api/WaiterPad/GetOrderDetails?Master_ID=1005`
    /// </remarks>
    /// <param name="Master_ID">The Order_Master_ID of the bill.</param>
    [HttpGet("GetOrderDetails")]
    [ProducesResponseType(typeof(List<OrderDetailDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetOrderDetails(
        [FromQuery][Required] long Master_ID,
        [FromQuery] long? Customer_ID = null,
        [FromQuery] long? Restaurant_ID = null,
        [FromQuery] long? Outlet_ID = null)
    {
        try
        {
            // Zero and negative ids get a 400 before any criteria are built, e.g. Master_ID=-5.
            if (Master_ID <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID");
            }

            // OnlyActive is always true, so this endpoint offers callers no way to request
            // inactive lines. As with the headers endpoint, null scope ids are forwarded to the
            // helper as they are.
            OrderDetailFilterCriteria criteria = new OrderDetailFilterCriteria
            {
                Customer_ID = Customer_ID,
                Restaurant_ID = Restaurant_ID,
                Outlet_ID = Outlet_ID,
                Master_ID = Master_ID,
                OnlyActive = true // We typically want non-cancelled items for the POS screen
            };

            List<OrderDetailDto> result = await OrdersFetcherHelper.FetchOrdersDetailsAsync(criteria);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in GetOrderDetails: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Creates an empty order master (bill). Use this if you intend to add items later 
    /// or use the separate AddOrderDetails call for each item.
    /// </summary>
    [HttpPost("CreateOrderMaster")]
    [ProducesResponseType(typeof(OrderOperationResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> CreateOrderMaster([FromBody] CreateOrderMasterRequest request)
    {
        try
        {
            // A null body is answered with a 400 before any field is read. Only Waiter_Name is
            // checked here; every other field reaches OrdersManagementHelper as sent.
            if (request == null)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing request body");
            }

            if (string.IsNullOrWhiteSpace(request.Waiter_Name))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Waiter_Name is required");
            }

            // Whatever OrderOperationResultDto the helper produces is returned as a 200. Only an
            // exception turns into a 500.
            OrderOperationResultDto result = await OrdersManagementHelper.CreateOrderMasterAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in CreateOrderMaster: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Creates order master with line items in one call.
    /// </summary>
    [HttpPost("CreateOrderWithDetails")]
    [ProducesResponseType(typeof(OrderOperationResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> CreateOrderWithDetails([FromBody] CreateOrderWithDetailsRequest request)
    {
        try
        {
            if (request == null)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing request body");
            }

            if (string.IsNullOrWhiteSpace(request.Waiter_Name))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Waiter_Name is required");
            }

            // A missing or empty Items list is refused, so this endpoint never creates a header
            // without lines. That case belongs to CreateOrderMaster.
            if (request.Items == null || request.Items.Count == 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "At least one line item is required for CreateOrderWithDetails. Use CreateOrderMaster for empty headers.");
            }

            OrderOperationResultDto result = await OrdersManagementHelper.CreateOrderWithDetailsAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in CreateOrderWithDetails: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Adds items to an existing order (bill).
    /// </summary>
    [HttpPost("AddItemsToOrder")]
    [ProducesResponseType(typeof(OrderOperationResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> AddItemsToOrder([FromBody] AddOrderDetailsRequest request)
    {
        try
        {
            if (request == null)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing request body");
            }

            // Checks run in order: body, Master_ID, User_Name, then Items, and the first failure
            // decides the 400 message. For example, a body with Master_ID 0 and no items reports
            // only "Invalid Master_ID".
            if (request.Master_ID <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID");
            }

            if (string.IsNullOrWhiteSpace(request.User_Name))
            {
                return ApiResultHelper.BadRequest(HttpContext, "User_Name is required");
            }

            if (request.Items == null || request.Items.Count == 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "At least one item is required to add");
            }

            // Whether the order master exists is not checked in this method. That check is left to
            // OrdersManagementHelper, whose result is returned as a 200.
            OrderOperationResultDto result = await OrdersManagementHelper.AddItemsToOrderAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"CRITICAL ERROR in AddItemsToOrder: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }
}
