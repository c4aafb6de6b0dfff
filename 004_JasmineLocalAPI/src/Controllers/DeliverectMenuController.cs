/*
 * Exposes Deliverect menu operations as HTTP endpoints on top of DeliverectMenuBuilder, which
 * assembles the menu payload, and DeliverectApiClient, which pushes the menu out. PreviewMenu only
 * builds the payload and returns it with its counts. SyncMenu runs the outbound push, records the
 * outcome in the operations tracker and reports it to the caller. SyncProducts answers an inbound
 * call by building the default menu and returning it, while the same outbound push runs on a
 * background task that reports only to the debug log. Both the builder and the client return a
 * seven-element tuple, and a status of exactly "Success" is the only value the actions treat as
 * success.
 */
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using JasmineLocalAPI.Helpers.Deliverect;
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// Relative templates such as "preview" and "sync" combine with whatever route the base
    /// controller supplies. The templates on SyncProducts that begin with "/" are absolute in
    /// ASP.NET Core and bypass that prefix.
    /// </summary>
    public class DeliverectMenuController : BaseApiController
    {
        /// <summary>
        /// Preview endpoint.
        ///
        /// Builds the full Deliverect Menu Payload for the given menu (or the default
        /// menu when Menu_ID is omitted) and returns it together with its counts,
        /// without pushing anything to Deliverect.
        /// </summary>
        [HttpGet("preview")]
        [ProducesResponseType(typeof(DeliverectMenuPayload), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> PreviewMenu(
            [FromQuery] long? Menu_ID = null,
            [FromQuery] bool SyncPromotionalPrices = true)
        {
            try
            {
                // The fourth tuple element is discarded. The returned effectiveMenuId is passed
                // back to the caller, so a request without Menu_ID still shows which menu id the
                // builder reported using.
                var (status, description, payload, _, effectiveMenuId, productCount, categoryCount) = await DeliverectMenuBuilder.BuildMenuPayloadAsync(Menu_ID, SyncPromotionalPrices);

                // A null payload counts as a failure even when the status reads "Success". Either
                // case becomes a 400 whose detail carries the builder's description.
                if (status != "Success" || payload == null)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Menu assembly failed: " + description);
                }

                // The payload is wrapped in an anonymous object here, and Success is the string
                // "Success" rather than the bool used by DeliverectSyncMenuResponse.
                return Ok(new
                {
                    Success = "Success",
                    Message = description,
                    Effective_Menu_ID = effectiveMenuId,
                    Products_Count = productCount,
                    Categories_Count = categoryCount,
                    Payload = payload
                });
            }
            catch (Exception ex)
            {
                // Any exception thrown while building is logged in full and returned as a 500
                // through ApiResultHelper.
                DebugHelper.Print("CRITICAL ERROR in PreviewMenu: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Both templates map to this one action, so POST sync-menu and POST sync behave
        /// identically.
        /// </summary>
        [HttpPost("sync-menu")]
        [HttpPost("sync")]
        [ProducesResponseType(typeof(DeliverectSyncMenuResponse), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> SyncMenu([FromBody] DeliverectSyncMenuRequest request)
        {
            try
            {
                // Menu_ID is optional: when omitted the sync uses the default menu.
                var menuId = request?.Menu_ID;
                // A missing body leaves request null, which gives menuId null (the default menu)
                // and syncPromo true. A body that omits SyncPromotionalPrices also falls back to
                // true.
                var syncPromo = request?.SyncPromotionalPrices ?? true;

                DebugHelper.Print("================================================================================");
                DebugHelper.Print(">>> [POS/OMNICHANNEL MENU SYNC REQUEST RECEIVED]");
                DebugHelper.Print("    Timestamp    : {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.UtcNow);
                DebugHelper.Print("    HTTP Method  : {0}", Request.Method);
                DebugHelper.Print("    Request Path : {0}", Request.Path);
                DebugHelper.Print("    Client IP    : {0}", HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown");
                DebugHelper.Print("    Menu_ID      : {0}", menuId.HasValue ? menuId.Value.ToString() : "(default)");
                DebugHelper.Print("    SyncPromo    : {0}", syncPromo);
                DebugHelper.Print("================================================================================");

                // Runtime outbound menu sync to all channels for outlet
                var (status, description, jobId, _, effectiveMenuId, productCount, categoryCount) = await DeliverectApiClient.SyncOutletMenuAsync(menuId, syncPromo);

                // Log to tracker
                try
                {
                    // Tracker logging has its own try, so a tracker failure cannot change the sync
                    // response. The status argument passes through unchanged: "Success" stays
                    // "Success" and any other status is sent as it came. The details JSON records
                    // the requested Menu_ID, which is null when the default menu was used.
                    await DeliverectOperationsTrackerHelper.LogEventAsync(
                        "outbound",
                        AppConfig.Deliverect_Location_ID,
                        null,
                        null,
                        null,
                        "Sync Menu",
                        status == "Success" ? "Success" : status,
                        null,
                        null,
                        "OmniChannel",
                        "Supervisor",
                        $"Menu sync completed: {productCount} products, {categoryCount} categories. Job ID: {jobId}. {description}",
                        JsonSerializer.Serialize(new { Menu_ID = menuId, SyncPromotionalPrices = syncPromo, JobId = jobId, Products = productCount, Categories = categoryCount }),
                        null,
                        AppConfig.Customer_ID,
                        AppConfig.Restaurant_ID,
                        AppConfig.Outlet_ID
                    );
                }
                catch (Exception logEx)
                {
                    // Only the exception message is printed, and execution continues to the normal
                    // response below.
                    DebugHelper.Print("DeliverectMenuController: Failed to log SyncMenu to tracker: {0}", logEx.Message);
                }

                // A failed push still returns HTTP 200, with Success false, so callers must check
                // the Success field. The counts and job id are returned as reported even on
                // failure.
                if (status != "Success")
                {
                    DebugHelper.Print("DeliverectMenuController: SyncMenu completed with failure: {0}", description);
                    return Ok(new DeliverectSyncMenuResponse
                    {
                        Success = false,
                        Message = description,
                        Effective_Menu_ID = effectiveMenuId,
                        Products_Count = productCount,
                        Categories_Count = categoryCount,
                        Sync_Job_ID = jobId
                    });
                }

                DebugHelper.Print("DeliverectMenuController: SyncMenu completed successfully. Job ID: {0}, Products: {1}, Categories: {2}", jobId, productCount, categoryCount);
                return Ok(new DeliverectSyncMenuResponse
                {
                    Success = true,
                    Message = description,
                    Effective_Menu_ID = effectiveMenuId,
                    Products_Count = productCount,
                    Categories_Count = categoryCount,
                    Sync_Job_ID = jobId
                });
            }
            catch (Exception ex)
            {
                // This catch handles exceptions from SyncOutletMenuAsync and from building the
                // response. Tracker exceptions are already absorbed by the inner catch.
                DebugHelper.Print("CRITICAL ERROR in SyncMenu: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Inbound sync-products command: OmniChannel → Jasmine 8.
        ///
        /// Deliverect dispatches this command when triggered from its backoffice. Jasmine 8
        /// assembles the current Menu payload (reusing the existing builder that serves
        /// /preview) and returns it as the inbound response, while an outbound menu push
        /// to all outlet channels runs in the background.
        ///
        /// The effective locationId is resolved in this order:
        ///   1. ?locationId=
        ///   2. ?locationID=
        ///   3. ?posLocationId=
        ///   4. AppConfig.Deliverect_Location_ID (deployment default)
        ///
        /// Every request is logged in detail: timing, remote IP, raw query string and body,
        /// and the parameters Deliverect is sending.
        /// </summary>
        [HttpGet("syncProducts")]
        [HttpPost("syncProducts")]
        [HttpGet("/api/v1/deliverect/products")]
        [HttpPost("/api/v1/deliverect/products")]
        [HttpGet("/api/v1/deliverect/syncproducts")]
        [HttpPost("/api/v1/deliverect/syncproducts")]
        [HttpGet("/syncProducts")]
        [HttpPost("/syncProducts")]
        [ProducesResponseType(typeof(DeliverectSyncMenuResponse), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> SyncProducts(
            [FromQuery] string? locationId = null,
            [FromQuery] string? locationID = null,
            [FromQuery] string? posLocationId = null,
            [FromQuery] bool? forceUpdate = null,
            [FromQuery] bool async = false)
        {
            // The first non-null parameter wins. For example, ?locationID=A&posLocationId=B
            // resolves to A. The resolved value is only written to the log and is not passed to
            // the builder or the push below.
            var effectiveLocationId = locationId ?? locationID ?? posLocationId ?? AppConfig.Deliverect_Location_ID;
            var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
            var userAgent = Request.Headers.UserAgent.ToString();
            var queryString = Request.QueryString.HasValue ? Request.QueryString.Value : "(none)";
            string? rawBody = null;
            try
            {
                // Buffering makes the body seekable, so it can be read here and rewound. Rewinding
                // to 0 before the read starts it at the beginning, and rewinding after leaves the
                // full body for any later reader.
                Request.EnableBuffering();
                if (Request.Body.CanSeek)
                {
                    Request.Body.Position = 0;
                    // The final true is leaveOpen, so disposing the reader does not close
                    // Request.Body. A buffer size of -1 selects the default size, and the BOM flag
                    // lets a byte-order mark override UTF-8.
                    using var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8, true, -1, true);
                    rawBody = await reader.ReadToEndAsync();
                    Request.Body.Position = 0;
                }
            }
            catch { /* non-fatal: body is optional */ }

            DebugHelper.Print("================================================================================");
            DebugHelper.Print(">>> [DELIVERECT INCOMING MENU SYNC REQUEST RECEIVED]");
            DebugHelper.Print("    Timestamp    : {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.UtcNow);
            DebugHelper.Print("    HTTP Method  : {0}", Request.Method);
            DebugHelper.Print("    Request Path : {0}", Request.Path);
            DebugHelper.Print("    Query String : {0}", queryString);
            DebugHelper.Print("    Remote IP    : {0}", remoteIp);
            DebugHelper.Print("    User-Agent   : {0}", string.IsNullOrWhiteSpace(userAgent) ? "(none)" : userAgent);
            DebugHelper.Print("    Location ID  : {0}", effectiveLocationId);
            DebugHelper.Print("    PosLocationId: {0}", posLocationId ?? "(none)");
            // An absent forceUpdate is printed as True. Apart from this log line the flag is not
            // read anywhere.
            DebugHelper.Print("    Force Update : {0}", forceUpdate ?? true);
            // The @ prefix is needed because async is a contextual keyword. This flag is also only
            // logged, and the response always waits for the build.
            DebugHelper.Print("    Async Mode   : {0}", @async);
            if (!string.IsNullOrWhiteSpace(rawBody))
            {
                DebugHelper.Print("    Request Body : {0}", rawBody);
            }
            DebugHelper.Print("================================================================================");

            try
            {
                // 1. Assemble the current Menu payload (POS/Outlet-scoped)
                var (buildStatus, buildDesc, menuPayload, _, _, _, _) = await DeliverectMenuBuilder.BuildMenuPayloadAsync(null, true);
                
                // A build failure returns 500 here, whereas PreviewMenu reports the same condition
                // as 400.
                if (buildStatus != "Success" || menuPayload == null)
                {
                    DebugHelper.Print(">>> [DELIVERECT MENU BUILD FAILED]: {0}", buildDesc);
                    return ApiResultHelper.ServerError(HttpContext, new Exception(buildDesc));
                }

                DebugHelper.Print(">>> [DELIVERECT MENU PAYLOAD BUILT]: Products={0}, Categories={1}",
                    menuPayload.Products.Count, menuPayload.Categories.Count);

                // 2. Outbound push to all outlet channels, in the background
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Only the status, job id and description are used, and they reach the
                        // debug log alone. The inbound caller never learns whether the push
                        // succeeded.
                        var (pushStatus, pushDesc, pushJobId, _, _, _, _) = await DeliverectApiClient.SyncOutletMenuAsync(null, true);
                        DebugHelper.Print(">>> [DELIVERECT BACKGROUND PUSH]: Success={0}, Job={1}, Desc={2}", pushStatus == "Success", pushJobId, pushDesc);
                    }
                    catch (Exception pushEx)
                    {
                        DebugHelper.Print("CRITICAL ERROR in background SyncOutletMenuAsync: {0}", pushEx);
                    }
                });

                // 3. INBOUND RESPONSE: return the menu payload
                DebugHelper.Print(">>> [DELIVERECT INBOUND PRODUCT SYNC COMPLETED]: Returning {0} products to Deliverect.", menuPayload.Products.Count);
                // The bare DeliverectMenuPayload is returned here, unlike the wrapper object that
                // PreviewMenu sends.
                return Ok(menuPayload);
            }
            catch (Exception ex)
            {
                // This catch covers the build step and response creation. Exceptions from the
                // background push are handled inside its own lambda and never arrive here.
                DebugHelper.Print("CRITICAL ERROR in Deliverect Initiated SyncProducts: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }
    }
}
