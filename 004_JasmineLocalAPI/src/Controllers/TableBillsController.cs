/*
 * Exposes two read-only bill lookups for an outlet. Each validates its route values, delegates to
 * TableBillsHelper, and maps any exception to a logged 500 through ApiResultHelper. One finds the
 * latest active bill by table code. The other returns a full bill by order master id and turns a
 * null result into a 404.
 */
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace JasmineLocalAPI.Controllers;

public class TableBillsController : BaseApiController
{
    /// <summary>
    /// Looks up the latest active bill for a dining table.
    /// </summary>
    [HttpGet("table/{outletId:long}/{tableCode}")]
    [ProducesResponseType(typeof(TableBillLookupResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetActiveBillByTable(long outletId, string tableCode)
    {
        // A table code that is empty or only whitespace is rejected, as is a non-positive outlet.
        // Otherwise the code is passed on exactly as it arrived in the route, untrimmed.
        if (outletId <= 0 || string.IsNullOrWhiteSpace(tableCode))
        {
            return ApiResultHelper.BadRequest(HttpContext, "Outlet_ID and tableCode are required.");
        }

        try
        {
            // No cancellation token is passed here, and the catch below has no abort filter. Any
            // exception, including one raised while the client is gone, is logged and reported as
            // a 500.
            TableBillLookupResponse result = await TableBillsHelper.GetLatestActiveBillByTableAsync(outletId, tableCode);
            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("TableBillsController.GetActiveBillByTable error: {0}", ex);
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Returns the full bill for a specific order master (Order_Master_ID) within an outlet.
    /// </summary>
    [HttpGet("{outletId:long}/{masterId:long}")]
    [ProducesResponseType(typeof(TableBillDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetBillByMasterId(long outletId, long masterId)
    {
        if (outletId <= 0 || masterId <= 0)
        {
            return ApiResultHelper.BadRequest(HttpContext, "Outlet_ID and Master_ID must be positive.");
        }

        try
        {
            TableBillDto? result = await TableBillsHelper.GetBillByMasterIdAsync(outletId, masterId);
            // A null from the helper is the only path to 404 in this method. The message echoes
            // both ids, e.g. outlet 3 and master 1005 give "Bill not found for Outlet #3, Order
            // #1005."
            if (result == null)
            {
                return ApiResultHelper.NotFound(HttpContext, $"Bill not found for Outlet #{outletId}, Order #{masterId}.");
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            DebugHelper.Print("TableBillsController.GetBillByMasterId error: {0}", ex);
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }
}
