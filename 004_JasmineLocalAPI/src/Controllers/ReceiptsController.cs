/*
 * Serves the receipt lines of one order master over HTTP GET. A non-positive id gets a 400.
 * Otherwise the id and the request's abort token go to OrdersFetcherHelper, and the lines come
 * back as a 200.
 */
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace JasmineLocalAPI.Controllers;

public class ReceiptsController : BaseApiController
{
    [HttpGet("{masterId:long}/lines")]
    [ProducesResponseType(typeof(List<ReceiptLineDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetReceiptLines(long masterId)
    {
        if (masterId <= 0)
        {
            return ApiResultHelper.BadRequest(HttpContext, "Invalid Master_ID");
        }

        try
        {
            List<ReceiptLineDto> result = await OrdersFetcherHelper.FetchReceiptLinesAsync(masterId, HttpContext.RequestAborted);
            return Ok(result);
        }
        catch (Exception ex) when (!HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The exception filter only catches while the request is still live. An exception
            // thrown after the client aborted propagates instead of becoming a logged 500 body.
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }
}
