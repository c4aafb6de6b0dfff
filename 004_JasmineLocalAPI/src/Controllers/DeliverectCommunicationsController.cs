/*
 * Serves one outlet's Deliverect integration over HTTP. Outbound actions validate a request, call
 * the static DeliverectApiClient, and map its string result code to a response. In most of them,
 * exceptions become ApiResultHelper.ServerError. Two POST webhooks take Deliverect operation
 * reports and store-status updates. A registration handshake checks the outlet's
 * Jasmine_Location_ID and hands back this host's webhook URLs. Many actions write rows through
 * DeliverectOperationsTrackerHelper.LogEventAsync, which GetRecentOperations reads back with
 * channel names joined in. Floor and table data come straight from the POS database's
 * DinnerSections and DinnerTables tables.
 */
using Jasmine.Deliverect.Core.DTOs;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.Helpers.Deliverect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// The controller keeps no state of its own between requests. Configuration comes from the
    /// static AppConfig and DeliverectSettingsHelper, and upstream work goes through static
    /// helpers. The only instance members used are the inherited HttpContext, Request and User.
    /// When an outbound call fails, most actions still answer HTTP 200 with a false success flag,
    /// so callers must read the body, not the status code. The opening-hours and holiday actions
    /// answer 400 in that case instead.
    /// </summary>
    public class DeliverectCommunicationsController : BaseApiController
    {
        /// <summary>
        /// Verifies the outbound handshake with Deliverect by requesting a valid OAuth 2.0 Bearer token 
        /// using the configured Client ID and Client Secret, or raw token.
        /// </summary>
        [HttpPost("test-connection")]
        [ProducesResponseType(typeof(DeliverectTestConnectionResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> TestConnection([FromBody] DeliverectTestConnectionRequest request)
        {
            // The deconstruction discards the third tuple element, so whatever the helper returns
            // there never reaches the response. Only the account ID, the production flag and the
            // message are sent back.
            try
            {
                // 1. Attempt to acquire a valid access token via the central Auth Helper and API Client
                var (code, message, _, accountId, isProduction) = await DeliverectAuthHelper.GetValidAccessTokenAsync();

                // Any code other than the exact string "Success" counts as a failure. It is still
                // returned as HTTP 200, so a settings screen can show the helper's message next to
                // the environment and account it tried.
                if (code != "Success")
                {
                    return Ok(new DeliverectTestConnectionResponse
                    {
                        Success = false,
                        Environment = isProduction ? "Production" : "Staging",
                        Account_ID = accountId,
                        Message = message
                    });
                }

                // 2. Valid credentials / token returned
                return Ok(new DeliverectTestConnectionResponse
                {
                    Success = true,
                    Environment = isProduction ? "Production" : "Staging",
                    Account_ID = accountId,
                    Message = "Connection verified and access token acquired successfully."
                });
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions reach this point. Credential problems reported by the
                // helper have already returned through the 200 path above.
                DebugHelper.Print("CRITICAL ERROR in Deliverect test-connection: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Forcefully reloads all configuration parameters from the database, clearing the in-memory cache.
        /// </summary>
        [HttpPost("reload-settings")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public IActionResult ReloadSettings()
        {
            try
            {
                // The reloaded settings object is returned to this action. The projection below
                // copies out only the named properties, so anything else on that object is not
                // sent back to the caller.
                var reloaded = DeliverectSettingsHelper.ReloadSettings();
                // UseProductionAPI true maps to "Production" and false maps to "Staging". The
                // first block of members keeps the property names as they are, because
                // anonymous-type members take their names from the expressions. The rest are
                // renamed to camelCase explicitly.
                return Ok(new
                {
                    success = true,
                    message = "Deliverect settings reloaded successfully from database.",
                    settings = new
                    {
                        reloaded.Customer_ID,
                        reloaded.Restaurant_ID,
                        reloaded.Outlet_ID,
                        reloaded.IsEnabled,
                        reloaded.Client_ID,
                        reloaded.Account_ID,
                        reloaded.Location_ID,
                        environment = reloaded.UseProductionAPI ? "Production" : "Staging",
                        autoAccept = reloaded.Auto_Accept,
                        autoPrint = reloaded.Auto_Print,
                        heartbeatInterval = reloaded.Heartbeat_Interval_Sec,
                        defaultPrepMinutes = reloaded.Default_Prep_Minutes
                    }
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in Deliverect reload-settings: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Reports POS availability heartbeat to Deliverect (online / offline).
        /// </summary>
        [HttpPost("outlet/heartbeat")]
        [ProducesResponseType(typeof(DeliverectPosHeartbeatResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> ReportPosHeartbeat([FromBody][Required] DeliverectPosHeartbeatRequest request)
        {
            try
            {
                // Only a blank Status is rejected here. Any other string, including values other
                // than online or offline, is passed on unchanged, and the API client decides
                // whether to accept it.
                if (string.IsNullOrWhiteSpace(request.Status))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Status is required ('online' or 'offline').");
                }

                // recorded is the client's own flag for whether the readiness change was stored.
                // It is passed through only on the success path.
                var (code, message, recorded) = await DeliverectApiClient.SetPosReadinessAsync(request.Status);

                if (code != "Success")
                {
                    // On failure, Recorded is forced to false whatever the client returned. The
                    // requested status is echoed back so the caller can tell which transition
                    // failed.
                    return Ok(new DeliverectPosHeartbeatResponse
                    {
                        Success = false,
                        Status = request.Status,
                        Recorded = false,
                        Message = message
                    });
                }

                return Ok(new DeliverectPosHeartbeatResponse
                {
                    Success = true,
                    Status = request.Status,
                    Recorded = recorded,
                    Message = message
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in ReportPosHeartbeat: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Lists Deliverect channel links for this outlet from opening-hours metadata
        /// without treating lifecycle status fields as live online/offline status.
        /// </summary>
        [HttpGet("outlet/channels")]
        public async Task<IActionResult> GetOutletChannels()
        {
            try
            {
                // Called with no location argument. GetOpeningHours below forwards an optional
                // query value to the same client method.
                var (code, message, data) = await DeliverectApiClient.GetOpeningHoursAsync();
                // A success code with null data also counts as a failure, because the projection
                // below dereferences data.Channels, data.Id and data.LocationName.
                if (code != "Success" || data == null)
                {
                    return Ok(new { success = false, code, message });
                }

                // Each channel link is mapped with available fixed to false and availabilityState
                // fixed to "Unknown", whatever Deliverect reports. Deliverect's own Status is only
                // passed through as deliverectStatus, so a link with any lifecycle status is never
                // shown as trading.
                var channels = data.Channels
                    .Select(channel => new
                    {
                        channelLinkId = channel.Id,
                        channelName = channel.ChannelName,
                        channel = channel.Channel,
                        deliverectStatus = channel.Status,
                        available = false,
                        availabilityState = "Unknown",
                        availabilityMessage = "Operational availability is not exposed by this upstream read."
                    })
                    .ToList();

                // The location ID and name in the response come from the same opening-hours data
                // as the channel list.
                return Ok(new
                {
                    success = true,
                    message = "Success",
                    syncNote = "Channel links loaded. Live availability is unavailable; lifecycle status is not trading status.",
                    locationId = data.Id,
                    locationName = data.LocationName,
                    channels
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("GetOutletChannels failed: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Pauses or activates a sales channel (Aggregator) or the whole store dynamically via storeStatusSyncOutbound.
        /// </summary>
        [HttpPost("outlet/status")]
        [HttpPost("store-status")]
        [ProducesResponseType(typeof(DeliverectStoreStatusResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UpdateStoreStatus([FromBody][Required] DeliverectStoreStatusRequest request)
        {
            try
            {
                // The upstream call runs first so that its outcome can be written to the tracker.
                // The tracker write below happens whether the call succeeded or not.
                var result = await DeliverectApiClient.UpdateStoreStatusAsync(request);

                // --- Log Store Status Update to Operations Tracker ---
                try
                {
                    // A missing IsActive is treated as active only when choosing the label. The
                    // tracker still receives the raw nullable value through its isActive argument.
                    bool isActive = request.IsActive ?? true;
                    // Examples: IsActive true with PreparationTimeDelay 15 gives "Busy Mode
                    // (+15m)". True with a delay of 0 gives "Store / Channel Online". False gives
                    // "Store / Channel Paused" whatever the delay.
                    string statusVal = isActive
                        ? ((request.PreparationTimeDelay > 0) ? $"Busy Mode (+{request.PreparationTimeDelay}m)" : "Store / Channel Online")
                        : "Store / Channel Paused";
                    // Channel link IDs are joined with commas into one tracker column, so a list
                    // of "a" and "b" is stored as "a,b". A null or empty list stores null.
                    string channelsListStr = (request.ChannelLinks != null && request.ChannelLinks.Count > 0) ? string.Join(",", request.ChannelLinks) : null;

                    // The status column receives the raw error code for anything other than
                    // "Success". So "SuccessWithWarnings" is logged under that name, even though
                    // the response below treats it as success. The whole request is serialized as
                    // the raw payload.
                    await DeliverectOperationsTrackerHelper.LogEventAsync(
                        webhookType: "outbound",
                        locationId: AppConfig.Deliverect_Location_ID,
                        channelLinkId: channelsListStr,
                        channelId: null,
                        channelName: null,
                        operationType: statusVal,
                        status: result.ErrorCode == "Success" ? "Success" : result.ErrorCode,
                        isActive: request.IsActive,
                        prepTimeDelay: request.PreparationTimeDelay,
                        actionSource: "OmniChannel",
                        actionBy: "Supervisor",
                        reason: result.ErrorMessage,
                        rawPayload: JsonSerializer.Serialize(request),
                        customerId: AppConfig.Customer_ID,
                        restaurantId: AppConfig.Restaurant_ID,
                        outletId: AppConfig.Outlet_ID
                    );
                }
                catch (Exception trackEx)
                {
                    // A tracker failure is printed and swallowed here. Only the message is
                    // printed, not the stack trace. The response about the store-status call
                    // itself is unaffected.
                    DebugHelper.Print("DeliverectCommunicationsController: Failed to log UpdateStoreStatus to tracker: {0}", trackEx.Message);
                }
                // -----------------------------------------------------

                bool isSuccess = (result.ErrorCode == "Success" || result.ErrorCode == "SuccessWithWarnings");

                if (!isSuccess)
                {
                    // This action treats both "Success" and "SuccessWithWarnings" as success. Both
                    // branches echo the requested IsActive and delay, and both use the client's
                    // ErrorMessage as the message.
                    return Ok(new DeliverectStoreStatusResponse
                    {
                        Success = false,
                        Message = result.ErrorMessage,
                        IsActive = request.IsActive,
                        PreparationTimeDelay = request.PreparationTimeDelay
                    });
                }

                return Ok(new DeliverectStoreStatusResponse
                {
                    Success = true,
                    Message = result.ErrorMessage,
                    IsActive = request.IsActive,
                    PreparationTimeDelay = request.PreparationTimeDelay
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UpdateStoreStatus: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Adds extra preparation time (+minutes) to an active POS ticket in Local Jasmine and synchronizes the delay to Deliverect.
        /// </summary>
        [HttpPost("orders/prep-delay")]
        [ProducesResponseType(typeof(DeliverectOrderPrepDelayResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UpdateOrderPrepDelay([FromBody][Required] DeliverectOrderPrepDelayRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.Deliverect_Order_ID))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Deliverect_Order_ID is required.");
                }

                // Zero and negative minutes are rejected before any upstream call or tracker
                // write. This action sets no upper bound.
                if (request.Minutes <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Minutes must be a positive integer.");
                }

                // Validation has already passed, so the order ID is non-blank and Minutes is at
                // least 1 when this call runs.
                var result = await DeliverectApiClient.UpdateOrderPreparationTimeAsync(
                    request.Deliverect_Order_ID,
                    request.Minutes
                );

                // --- Log Prep Delay Change to Operations Tracker ---
                try
                {
                    // Reason example: order "X1" delayed by 10 minutes with client message
                    // "Timeout" gives "Order X1 delayed by 10m. Timeout". isActive is null because
                    // no store state changes. prepTimeDelay records the minutes requested.
                    await DeliverectOperationsTrackerHelper.LogEventAsync(
                        webhookType: "outbound",
                        locationId: AppConfig.Deliverect_Location_ID,
                        channelLinkId: null,
                        channelId: null,
                        channelName: null,
                        operationType: $"Order Prep Delay (+{request.Minutes}m)",
                        status: result.ErrorCode == "Success" ? "Success" : result.ErrorCode,
                        isActive: null,
                        prepTimeDelay: request.Minutes,
                        actionSource: "OmniChannel",
                        actionBy: "Supervisor",
                        reason: $"Order {request.Deliverect_Order_ID} delayed by {request.Minutes}m. {result.ErrorMessage}",
                        rawPayload: JsonSerializer.Serialize(request),
                        customerId: AppConfig.Customer_ID,
                        restaurantId: AppConfig.Restaurant_ID,
                        outletId: AppConfig.Outlet_ID
                    );
                }
                catch (Exception trackEx)
                {
                    // As with store status, a tracker failure is printed and ignored, so the
                    // upstream result still decides the response.
                    DebugHelper.Print("DeliverectCommunicationsController: Failed to log UpdateOrderPrepDelay to tracker: {0}", trackEx.Message);
                }
                // -----------------------------------------------------

                if (result.ErrorCode != "Success")
                {
                    // Here only the exact code "Success" makes Success true. Any other code takes
                    // this failure branch, including a warnings variant.
                    return Ok(new DeliverectOrderPrepDelayResponse
                    {
                        Success = false,
                        Deliverect_Order_ID = request.Deliverect_Order_ID,
                        MinutesAdded = request.Minutes,
                        Message = result.ErrorMessage
                    });
                }

                return Ok(new DeliverectOrderPrepDelayResponse
                {
                    Success = true,
                    Deliverect_Order_ID = request.Deliverect_Order_ID,
                    MinutesAdded = request.Minutes,
                    Message = result.ErrorMessage
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UpdateOrderPrepDelay: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Updates an active food delivery/pickup order status in Deliverect by invoking updateOrderStatus endpoint.
        /// </summary>
        [HttpPost("orders/update-status")]
        [ProducesResponseType(typeof(DeliverectOrderStatusUpdateResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UpdateOrderStatus([FromBody][Required] DeliverectOrderStatusUpdateRequest request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.Deliverect_Order_ID))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Deliverect_Order_ID is required.");
                }

                // Status is only checked to be positive. It is not limited to the example codes in
                // the message, so any positive number is forwarded for Deliverect to accept or
                // reject.
                if (request.Status <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Valid numeric Status is required (e.g. 20, 70, 90, 110).");
                }

                // ReceiptId and Reason are passed through exactly as received, possibly null.
                // Unlike the store-status and prep-delay actions, this one writes nothing to the
                // operations tracker.
                var result = await DeliverectApiClient.UpdateOrderStatusInDeliverectAsync(
                    request.Deliverect_Order_ID,
                    request.Status,
                    request.ReceiptId,
                    request.Reason
                );

                if (result.ErrorCode != "Success")
                {
                    return Ok(new DeliverectOrderStatusUpdateResponse
                    {
                        Success = false,
                        Deliverect_Order_ID = request.Deliverect_Order_ID,
                        Status = request.Status,
                        ReceiptId = request.ReceiptId,
                        Message = result.ErrorMessage
                    });
                }

                return Ok(new DeliverectOrderStatusUpdateResponse
                {
                    Success = true,
                    Deliverect_Order_ID = request.Deliverect_Order_ID,
                    Status = request.Status,
                    ReceiptId = request.ReceiptId,
                    Message = result.ErrorMessage
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UpdateOrderStatus: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Snoozes / sets a product as unavailable via productSyncInbound.
        /// </summary>
        [HttpPost("items/snooze")]
        [ProducesResponseType(typeof(DeliverectItemSnoozeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> SnoozeItem([FromBody][Required] DeliverectItemSnoozeRequest request)
        {
            // The null-conditionals let this log line run even when the body binds to null, before
            // the PLU check below rejects it. The 60 printed here is the same default used for the
            // call.
            DebugHelper.Print(">>> [POST items/snooze] Request to snooze PLU {0} for {1} mins...", request?.Plu ?? "(null)", request?.SnoozeMinutes ?? 60);
            try
            {
                // A null request and a blank PLU both end here with 400, because request?.Plu is
                // null when the request itself is null.
                if (string.IsNullOrWhiteSpace(request?.Plu))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "PLU is required.");
                }

                // Default snooze duration is 60 minutes if not specified
                var (code, message) = await DeliverectApiClient.UpdateItemAvailabilityAsync(
                    request.Plu,
                    false, // Unavailable
                    request.SnoozeMinutes ?? 60,
                    request.SnoozeEnd
                );

                DebugHelper.Print(">>> [POST items/snooze] Result for PLU {0}: Code={1}, Desc={2}", request.Plu, code, message);
                // Success mirrors the client code. IsAvailable is reported as false even when the
                // call failed, so callers must read Success to know whether the item is actually
                // snoozed.
                return Ok(new DeliverectItemSnoozeResponse
                {
                    Success = (code == "Success"),
                    Message = message,
                    Plu = request.Plu,
                    IsAvailable = false
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in SnoozeItem: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Un-snoozes / unhides a product by setting it available=true.
        /// </summary>
        [HttpPost("items/unsnooze")]
        [ProducesResponseType(typeof(DeliverectItemSnoozeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UnSnoozeItem([FromBody][Required] DeliverectItemSnoozeRequest request)
        {
            DebugHelper.Print(">>> [POST items/unsnooze] Request to un-snooze PLU {0}...", request?.Plu ?? "(null)");
            try
            {
                // Only the PLU matters for un-snoozing. SnoozeMinutes and SnoozeEnd on the shared
                // request type are ignored, because the call below passes null for both.
                if (string.IsNullOrWhiteSpace(request?.Plu))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "PLU is required.");
                }

                // Set available = true (snooze lifted)
                var (code, message) = await DeliverectApiClient.UpdateItemAvailabilityAsync(
                    request.Plu,
                    true, // Available
                    null, // No snooze limits
                    null
                );

                DebugHelper.Print(">>> [POST items/unsnooze] Result for PLU {0}: Code={1}, Desc={2}", request.Plu, code, message);
                // IsAvailable true states what was requested. Success carries the client's verdict
                // on whether it happened.
                return Ok(new DeliverectItemSnoozeResponse
                {
                    Success = (code == "Success"),
                    Message = message,
                    Plu = request.Plu,
                    IsAvailable = true
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UnSnoozeItem: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Fetches snoozed/disabled items from Deliverect to be loaded in the updated Settings UI.
        /// </summary>
        [HttpGet("items/snoozed")]
        [ProducesResponseType(typeof(List<DeliverectSnoozedProductDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetSnoozedItems()
        {
            DebugHelper.Print("================================================================================");
            DebugHelper.Print(">>> [GET items/snoozed] Querying Deliverect for snoozed/disabled products...");
            DebugHelper.Print("================================================================================");
            try
            {
                // items.Count is read straight away for the log line. This relies on the client
                // returning a list, possibly empty, even on failure. A null list would end in the
                // catch as a server error.
                var (code, message, items) = await DeliverectApiClient.GetSnoozedProductsAsync();
                DebugHelper.Print(">>> [GET items/snoozed] Result: Code={0}, Count={1}, Message={2}", code, items.Count, message);
                // A failed lookup still returns HTTP 200, with success false and the count of
                // whatever list came back.
                return Ok(new
                {
                    success = (code == "Success"),
                    message = message,
                    count = items.Count,
                    products = items
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in GetSnoozedItems: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Responds to Deliverect's POS Registration / Activation Handshake.
        /// When Deliverect activates and verifies the endpoint registration, it POSTs the outlet identifiers
        /// and assigned Jasmine_Location_ID. This endpoint returns the correct webhook URLs.
        /// </summary>
        [HttpPost("pos/register")]
        [ProducesResponseType(typeof(DeliverectPosRegistrationResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> RegisterPosLocation([FromBody] DeliverectPosRegistrationRequest request)
        {
            // Resolve account/location identifiers from either alias or canonical Deliverect naming
            string resolvedAccountId = !string.IsNullOrWhiteSpace(request?.AccountId) ? request.AccountId.Trim() : request?.Account?.Trim();
            // Each identifier prefers the first-named property and falls back to its alias,
            // trimming either one. Example: LocationId "  " and Location " abc " resolve to "abc".
            // The alias is not checked for blankness, so an alias of spaces becomes an empty
            // string rather than null.
            string resolvedLocationId = !string.IsNullOrWhiteSpace(request?.LocationId) ? request.LocationId.Trim() : request?.Location?.Trim();
            // This resolved external location ID is the value compared with the configured
            // Jasmine_Location_ID below. PosLocationId is its alias.
            string resolvedExternalLocationId = !string.IsNullOrWhiteSpace(request?.ExternalLocationId) ? request.ExternalLocationId.Trim() : request?.PosLocationId?.Trim();
            // LocationName has no alias. A blank name becomes null, so the actionBy fallbacks
            // below move on to the account ID and then to "Deliverect".
            string resolvedLocationName = !string.IsNullOrWhiteSpace(request?.LocationName) ? request.LocationName.Trim() : null;

            // Every registration tracker row stores this re-serialized bound request, not the
            // original body text. A null body is stored as "{}".
            var rawJson = request != null ? JsonSerializer.Serialize(request) : "{}";

            DebugHelper.Print("================================================================================");
            DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION HANDSHAKE]");
            DebugHelper.Print("    accountId          : {0}", resolvedAccountId ?? "(none)");
            DebugHelper.Print("    locationId         : {0}", resolvedLocationId ?? "(none)");
            DebugHelper.Print("    externalLocationId : {0}", resolvedExternalLocationId ?? "(none)");
            DebugHelper.Print("    locationName       : {0}", resolvedLocationName ?? "(none)");
            DebugHelper.Print("================================================================================");

            try
            {
                // Settings are fetched with forceRefresh set to true. The check below reads
                // Jasmine_Location_ID and the tenant IDs from this object, not from AppConfig.
                var settings = DeliverectSettingsHelper.GetSettings(forceRefresh: true);
                // The configured value is trimmed and null becomes empty. That way the blank check
                // and the case-insensitive comparison below both see a normalized value.
                string configuredJasmineLocationId = settings.Jasmine_Location_ID?.Trim() ?? string.Empty;

                // 1. Enforce strict Jasmine_Location_ID match verification against externalLocationId
                if (string.IsNullOrWhiteSpace(configuredJasmineLocationId))
                {
                    // Without a configured ID, no externalLocationId can be verified, so
                    // registration is refused outright. The rejection is still logged as an
                    // "Aborted" POS Registration before the 400 is returned.
                    string missingConfigReason = "Rejected POS registration: Jasmine_Location_ID is not configured in DeliverectSettings for this branch.";
                    // Tenant IDs prefer the branch settings when they are positive and fall back
                    // to AppConfig. For example, settings Customer_ID 0 with AppConfig Customer_ID
                    // 12 logs 12. All three registration log calls use the same fallback.
                    await DeliverectOperationsTrackerHelper.LogEventAsync(
                        webhookType: "operations",
                        locationId: resolvedLocationId,
                        channelId: null,
                        prepTimeDelay: null,
                        status: "Aborted",
                        operationType: "POS Registration",
                        channelLinkId: null,
                        isActive: null,
                        actionSource: "Deliverect",
                        actionBy: resolvedLocationName ?? resolvedAccountId ?? "Deliverect",
                        reason: missingConfigReason,
                        rawPayload: rawJson,
                        customerId: settings.Customer_ID > 0 ? settings.Customer_ID : AppConfig.Customer_ID,
                        restaurantId: settings.Restaurant_ID > 0 ? settings.Restaurant_ID : AppConfig.Restaurant_ID,
                        outletId: settings.Outlet_ID > 0 ? settings.Outlet_ID : AppConfig.Outlet_ID
                    );
                    return ApiResultHelper.BadRequest(HttpContext, missingConfigReason);
                }

                // Match example: configured "Branch-01" accepts " branch-01 " from the request,
                // because both sides are trimmed and compared ignoring case. A missing
                // externalLocationId is rejected in the same way as a different one.
                if (string.IsNullOrWhiteSpace(resolvedExternalLocationId) || !string.Equals(resolvedExternalLocationId, configuredJasmineLocationId, StringComparison.OrdinalIgnoreCase))
                {
                    // The message quotes both values, so the tracker row and the 400 body show
                    // what was received next to what is configured.
                    string mismatchReason = $"Rejected POS registration: externalLocationId '{resolvedExternalLocationId ?? "(empty)"}' does not match configured Jasmine_Location_ID '{configuredJasmineLocationId}'.";
                    await DeliverectOperationsTrackerHelper.LogEventAsync(
                        webhookType: "operations",
                        locationId: resolvedLocationId,
                        channelId: null,
                        prepTimeDelay: null,
                        status: "Aborted",
                        operationType: "POS Registration",
                        channelLinkId: null,
                        isActive: null,
                        actionSource: "Deliverect",
                        actionBy: resolvedLocationName ?? resolvedAccountId ?? "Deliverect",
                        reason: mismatchReason,
                        rawPayload: rawJson,
                        customerId: settings.Customer_ID > 0 ? settings.Customer_ID : AppConfig.Customer_ID,
                        restaurantId: settings.Restaurant_ID > 0 ? settings.Restaurant_ID : AppConfig.Restaurant_ID,
                        outletId: settings.Outlet_ID > 0 ? settings.Outlet_ID : AppConfig.Outlet_ID
                    );
                    return ApiResultHelper.BadRequest(HttpContext, mismatchReason);
                }

                // 2. Gracefully determine API root URL
                string apiRootUrl;
                // A configured public URL takes precedence over the request's own scheme and host.
                // Trailing slashes are trimmed, so the route paths below join with a single slash.
                if (!string.IsNullOrWhiteSpace(AppConfig.Deliverect_PublicWebhookLocalUrl))
                {
                    apiRootUrl = AppConfig.Deliverect_PublicWebhookLocalUrl.TrimEnd('/');
                }
                else
                {
                    // The fallback uses the scheme and host, including any port, that this request
                    // arrived on.
                    apiRootUrl = $"{Request.Scheme}://{Request.Host.Value}";
                }

                // 3. Construct active webhook routes (URL-encoding dynamic location parameters)
                string encodedLocationId = Uri.EscapeDataString(!string.IsNullOrWhiteSpace(resolvedLocationId) ? resolvedLocationId : configuredJasmineLocationId);

                // encodedLocationId is the Deliverect location from the request, or the configured
                // Jasmine_Location_ID when that is blank. It is escaped with Uri.EscapeDataString
                // so spaces or '&' cannot break the query string. It appears only on the product,
                // floor and table URLs; the orders, operations and store-status URLs have no
                // location parameter.
                string ordersWebhookUrl = apiRootUrl + "/api/v1/DeliverectOrders/webhook";
                string syncProductsUrl = apiRootUrl + "/api/v1/DeliverectMenu/syncProducts?locationID=" + encodedLocationId;
                // The floor and table URLs point back at this controller's syncFloors and
                // syncTables actions. The product URL points at a separate DeliverectMenu route.
                string syncFloorsUrl = apiRootUrl + "/api/v1/DeliverectCommunications/syncFloors?locationID=" + encodedLocationId;
                string syncTablesUrl = apiRootUrl + "/api/v1/DeliverectCommunications/syncTables?locationID=" + encodedLocationId;
                // The operations and store-status URLs target the two webhook actions further
                // down. Those actions also answer GET, so the registered addresses can be probed.
                string operationsWebhookUrl = apiRootUrl + "/api/v1/DeliverectCommunications/webhook/operations";
                string storeStatusWebhookUrl = apiRootUrl + "/api/v1/DeliverectCommunications/webhook/store-status";

                // TaxCalculationWebhookURL is sent as an empty string, while every other URL is
                // filled in.
                var responsePayload = new DeliverectPosRegistrationResponse
                {
                    OrdersWebhookURL = ordersWebhookUrl,
                    SyncProductsURL = syncProductsUrl,
                    SyncFloorsURL = syncFloorsUrl,
                    SyncTablesURL = syncTablesUrl,
                    OperationsWebhookURL = operationsWebhookUrl,
                    StoreStatusWebhookURL = storeStatusWebhookUrl,
                    TaxCalculationWebhookURL = string.Empty
                };

                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Matched Jasmine_Location_ID : {0}", configuredJasmineLocationId);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned ordersWebhookURL     : {0}", ordersWebhookUrl);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned syncProductsURL       : {0}", syncProductsUrl);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned syncFloorsURL         : {0}", syncFloorsUrl);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned syncTablesURL         : {0}", syncTablesUrl);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned storeStatusWebhookURL: {0}", storeStatusWebhookUrl);
                DebugHelper.Print(">>> [DELIVERECT POS REGISTRATION] Assigned operationsWebhookURL : {0}", operationsWebhookUrl);

                // The success row stores the bound request together with the payload returned, so
                // the tracker shows exactly which URLs were handed out.
                string successJson = JsonSerializer.Serialize(new { request, response = responsePayload });

                // This log call sits inside the try. If the tracker write throws, the caller gets
                // a server error instead of the URLs, even though the location matched.
                await DeliverectOperationsTrackerHelper.LogEventAsync(
                    webhookType: "operations",
                    locationId: resolvedLocationId,
                    channelId: null,
                    prepTimeDelay: null,
                    status: "Success",
                    operationType: "POS Registration",
                    channelLinkId: null,
                    isActive: null,
                    actionSource: "Deliverect",
                    actionBy: resolvedLocationName ?? resolvedAccountId ?? "Deliverect",
                    reason: $"POS registration verified for Jasmine_Location_ID '{configuredJasmineLocationId}' (Location '{resolvedLocationId ?? "N/A"}').",
                    rawPayload: successJson,
                    customerId: settings.Customer_ID > 0 ? settings.Customer_ID : AppConfig.Customer_ID,
                    restaurantId: settings.Restaurant_ID > 0 ? settings.Restaurant_ID : AppConfig.Restaurant_ID,
                    outletId: settings.Outlet_ID > 0 ? settings.Outlet_ID : AppConfig.Outlet_ID
                );

                return Ok(responsePayload);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in RegisterPosLocation: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Reads supported weekly opening hours from Deliverect without live status.
        /// </summary>
        [HttpGet("opening-hours")]
        [ProducesResponseType(typeof(DeliverectOpeningHoursResponseDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetOpeningHours([FromQuery] string locationId = null)
        {
            try
            {
                // The optional locationId from the query string is forwarded as received. It is
                // null when absent.
                var (code, message, data) = await DeliverectApiClient.GetOpeningHoursAsync(locationId);
                // A failure code, or a success with null data, is answered with HTTP 400 and the
                // client's message. The channel list action reports the same kind of failure as
                // 200.
                if (code != "Success" || data == null)
                {
                    return BadRequest(new { success = false, message = message });
                }
                // The client's opening-hours DTO is returned unchanged, with no wrapper.
                return Ok(data);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in GetOpeningHours: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Updates store weekly opening hours in Deliverect.
        /// </summary>
        [HttpPost("opening-hours")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UpdateOpeningHours([FromBody] DeliverectUpdateOpeningHoursRequest request)
        {
            try
            {
                // The request is forwarded to the client without any check in this action, even a
                // null body.
                var (code, message) = await DeliverectApiClient.UpdateOpeningHoursAsync(request);
                if (code != "Success")
                {
                    // Both outcomes carry the client's message. Only the HTTP status and the
                    // success flag differ.
                    return BadRequest(new { success = false, message = message });
                }
                return Ok(new { success = true, message = message });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UpdateOpeningHours: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Reads holiday records from Deliverect.
        /// </summary>
        [HttpGet("holidays")]
        [ProducesResponseType(typeof(List<DeliverectHolidayDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetHolidays([FromQuery] string locationId = null)
        {
            try
            {
                // This follows GetOpeningHours: the optional location is forwarded as received,
                // and a failure code or null data is answered with 400.
                var (code, message, data) = await DeliverectApiClient.GetHolidaysAsync(locationId);
                if (code != "Success" || data == null)
                {
                    return BadRequest(new { success = false, message = message });
                }
                return Ok(data);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in GetHolidays: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Updates store holiday closures in Deliverect.
        /// </summary>
        [HttpPost("holidays")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> UpdateHolidays([FromBody] DeliverectUpdateHolidaysRequest request)
        {
            try
            {
                // Forwarded unchecked, and mapped to 400 or 200 in the same way as
                // UpdateOpeningHours.
                var (code, message) = await DeliverectApiClient.UpdateHolidaysAsync(request);
                if (code != "Success")
                {
                    return BadRequest(new { success = false, message = message });
                }
                return Ok(new { success = true, message = message });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in UpdateHolidays: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns diagnostic contextual information about the Deliverect integration setup.
        /// </summary>
        [HttpGet("diagnostics")]
        [ProducesResponseType(typeof(SystemDiagnosticsDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status500InternalServerError)]
        public IActionResult GetDiagnostics()
        {
            try
            {
                // hasDb starts false and becomes true only if a connection opens. The status text
                // either reports the connection or carries the exception message.
                bool hasDb = false;
                string dbConnectionTest = "Offline";

                try
                {
                    // The connection is opened only to show that it can be, then disposed at once.
                    // No query runs.
                    using (var conn = DatabaseHelper.OpenConnection())
                    {
                        hasDb = true;
                        dbConnectionTest = "Online (Connected)";
                    }
                }
                catch (Exception dbEx)
                {
                    // A database failure is folded into the report rather than rethrown, so the
                    // rest of the diagnostics are still returned.
                    dbConnectionTest = "Error: " + dbEx.Message;
                }

                // The builder parses the POS connection string only to report the data source and
                // initial catalog. No other part of the string is copied into the response. A
                // malformed string throws here and ends in the outer catch as a server error.
                var builder = new SqlConnectionStringBuilder(AppConfig.POSConnString);
                // One timestamp feeds both clock fields, so the local and UTC strings describe the
                // same instant. ToUniversalTime uses the server's local zone, whose display name
                // is reported alongside.
                var now = DateTime.Now;
                var timeZone = TimeZoneInfo.Local;

                // Every integration value here is read from AppConfig, not from
                // DeliverectSettingsHelper. Both times use the same "yyyy-MM-dd HH:mm:ss" format.
                return Ok(new SystemDiagnosticsDto
                {
                    Customer_ID = AppConfig.Customer_ID,
                    Restaurant_ID = AppConfig.Restaurant_ID,
                    Outlet_ID = AppConfig.Outlet_ID,
                    Currency_Symbol = AppConfig.Currency_Symbol,
                    Currency_Decimals = AppConfig.Currency_Minor_Unit,

                    Environment = AppConfig.Deliverect_UseProductionAPI ? "Production" : "Staging",
                    Deliverect_Client_ID = AppConfig.Deliverect_Client_ID,
                    Deliverect_Location_ID = AppConfig.Deliverect_Location_ID,
                    Jasmine_Location_ID = AppConfig.Deliverect_Jasmine_Location_ID,
                    Deliverect_Account_ID = AppConfig.Deliverect_Account_ID,
                    PublicWebhookUrl = AppConfig.Deliverect_PublicWebhookLocalUrl,

                    Auto_Accept = AppConfig.Deliverect_Auto_Accept,
                    Auto_Print = AppConfig.Deliverect_Auto_Print,
                    EnableHmacValidation = AppConfig.Deliverect_EnableHmacValidation,

                    DatabaseServer = builder.DataSource,
                    DatabaseName = builder.InitialCatalog,
                    IsDatabaseHealthy = hasDb,
                    DatabaseStatus = dbConnectionTest,

                    ServerLocalTime = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ServerUtcTime = now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    TimeZoneName = timeZone.DisplayName,
                    MachineName = Environment.MachineName,
                    ApiHost = Request.Host.Value ?? string.Empty
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in Deliverect diagnostics: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Handles incoming Deliverect Operation Report (menu push validation receipt) webhooks.
        /// Performs deep parsing to extract location, sales channel link, action reason, and status.
        /// </summary>
        [HttpPost("webhook/operations")]
        [HttpGet("webhook/operations")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> ReceiveOperationsWebhook()
        {
            // A GET returns a fixed liveness answer without reading any body, so the registered
            // URL can be probed without sending a report.
            if (HttpMethods.IsGet(Request.Method))
            {
                return Ok(new { status = "success", message = "Deliverect Operations webhook endpoint is active and listening." });
            }

            string rawJson = string.Empty;
            try
            {
                // EnableBuffering makes the body seekable. leaveOpen keeps the stream usable after
                // the reader is disposed, and resetting Position to 0 lets anything later in the
                // pipeline read the body again.
                Request.EnableBuffering();
                using (var reader = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    rawJson = await reader.ReadToEndAsync();
                    Request.Body.Position = 0;
                }
            }
            catch (Exception streamEx)
            {
                // A read failure is only printed. rawJson stays empty and is parsed below as "{}",
                // so a tracker row is still written, with every extracted field null.
                DebugHelper.Print("Warning: Failed reading operations request body stream: {0}", streamEx.Message);
            }

            DebugHelper.Print("================================================================================");
            DebugHelper.Print(">>> [DELIVERECT OPERATIONS WEBHOOK RECEIVED]");
            DebugHelper.Print(rawJson);
            DebugHelper.Print("================================================================================");

            try
            {
                // Every extracted field starts as null and is filled only from string-typed
                // properties. A number or object under, for example, "status" is skipped rather
                // than throwing.
                string? locationId = null;
                string? channelLinkId = null;
                string? operationType = null;
                string? status = null;
                string? user = null;
                string? log = null;

                // Malformed JSON makes Parse throw. The outer catch then answers 200 with status
                // "error", and no tracker row is written for that body.
                using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson))
                {
                    var root = doc.RootElement;
                    // A JSON array or scalar at the root skips extraction entirely and is logged
                    // with all fields null.
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("location", out var locEl) && locEl.ValueKind == JsonValueKind.String)
                            locationId = locEl.GetString();
                        
                        if (root.TryGetProperty("channelLink", out var chEl) && chEl.ValueKind == JsonValueKind.String)
                            channelLinkId = chEl.GetString();
                        
                        if (root.TryGetProperty("operationType", out var opEl) && opEl.ValueKind == JsonValueKind.String)
                            operationType = opEl.GetString();
                        
                        if (root.TryGetProperty("status", out var stEl) && stEl.ValueKind == JsonValueKind.String)
                            status = stEl.GetString();
                        
                        if (root.TryGetProperty("user", out var usEl) && usEl.ValueKind == JsonValueKind.String)
                            user = usEl.GetString();
                        
                        // A string "reason" takes precedence. Otherwise "log" is stored as raw
                        // JSON text of any kind; an array of messages, for example, is kept as its
                        // bracketed text.
                        if (root.TryGetProperty("reason", out var rsEl) && rsEl.ValueKind == JsonValueKind.String)
                            log = rsEl.GetString();
                        else if (root.TryGetProperty("log", out var ldEl))
                            log = ldEl.GetRawText();

                        // Additional fallback parser for standard Deliverect Operation Report schema:
                        // { "operationReportId": "...", "products": { "warnings": N, "errors": N, "skipped": N, "successes": N }, "menus": { ... } }
                        if (string.IsNullOrWhiteSpace(operationType))
                        {
                            // The report fallback runs only when no string operationType arrived.
                            // It also requires the body to look like a report, with either
                            // operationReportId or products present.
                            if (root.TryGetProperty("operationReportId", out _) || root.TryGetProperty("products", out _))
                            {
                                operationType = "Menu Push";

                                int errorsCount = 0;
                                int warningsCount = 0;
                                // The counts sit under "products" in the report schema above.
                                var counts = root.TryGetProperty("products", out var countsEl) && countsEl.ValueKind == JsonValueKind.Object ? countsEl : root;

                                // Counts come from the products object when it is one, and
                                // otherwise from the root. A count may be a number or an array, in
                                // which case its length is used; two error objects give
                                // errorsCount 2. A fractional or out-of-range number fails
                                // TryGetInt32 and leaves 0.
                                if (counts.TryGetProperty("errors", out var errEl))
                                {
                                    if (errEl.ValueKind == JsonValueKind.Number && errEl.TryGetInt32(out int e))
                                        errorsCount = e;
                                    else if (errEl.ValueKind == JsonValueKind.Array)
                                        errorsCount = errEl.GetArrayLength();
                                }

                                if (counts.TryGetProperty("warnings", out var warnEl))
                                {
                                    if (warnEl.ValueKind == JsonValueKind.Number && warnEl.TryGetInt32(out int w))
                                        warningsCount = w;
                                    else if (warnEl.ValueKind == JsonValueKind.Array)
                                        warningsCount = warnEl.GetArrayLength();
                                }

                                // A status sent in the payload is kept. Otherwise errors take
                                // priority: errors 1 with warnings 3 gives "Error", errors 0 with
                                // warnings 3 gives "SuccessWithWarnings", and both 0 gives
                                // "Success".
                                if (string.IsNullOrWhiteSpace(status))
                                {
                                    status = errorsCount > 0 ? "Error" : (warningsCount > 0 ? "SuccessWithWarnings" : "Success");
                                }

                                // Built-log example: report ID "r1" with a products object holding
                                // errors 0 and warnings 2 gives "Report: r1 | Products: " plus
                                // that object's raw text, then " | Warnings: 2, Errors: 0".
                                if (string.IsNullOrWhiteSpace(log))
                                {
                                    var logParts = new List<string>();
                                    if (root.TryGetProperty("operationReportId", out var reportIdEl) && reportIdEl.ValueKind == JsonValueKind.String)
                                        logParts.Add("Report: " + reportIdEl.GetString());
                                    
                                    if (root.TryGetProperty("products", out var productsElem) && productsElem.ValueKind == JsonValueKind.Object)
                                        logParts.Add("Products: " + productsElem.GetRawText());
                                    
                                    logParts.Add($"Warnings: {warningsCount}, Errors: {errorsCount}");
                                    log = string.Join(" | ", logParts);
                                }
                            }
                        }
                    }
                }

                // The row is written after the document has been disposed, using only the
                // extracted strings and the raw body. Tenant IDs come from AppConfig, not from the
                // payload.
                await DeliverectOperationsTrackerHelper.LogEventAsync(
                    webhookType: "operations",
                    locationId: locationId,
                    channelLinkId: channelLinkId,
                    channelId: null,
                    channelName: null,
                    operationType: operationType,
                    status: status,
                    isActive: null,
                    prepTimeDelay: null,
                    actionSource: "Deliverect",
                    actionBy: user,
                    reason: log,
                    rawPayload: rawJson,
                    customerId: AppConfig.Customer_ID,
                    restaurantId: AppConfig.Restaurant_ID,
                    outletId: AppConfig.Outlet_ID
                );

                return Ok(new { status = "success", message = "Operation report received and tracked." });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in ReceiveOperationsWebhook: {0}", ex);
                // Exceptions, tracker failures included, are answered with HTTP 200 and status
                // "error" carrying the exception message. Every outcome of this action therefore
                // returns 200.
                return Ok(new { status = "error", message = ex.Message });
            }
        }

        /// <summary>
        /// Handles storeStatusSyncInbound webhooks.
        /// Handles standard single-payload details and Deliverect backup summary wrappers containing "storeStatusSyncUpdates" array.
        /// </summary>
        [HttpPost("webhook/store-status")]
        [HttpGet("webhook/store-status")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> ReceiveStoreStatusWebhook()
        {
            // This is the same liveness GET as the operations webhook; no body is read.
            if (HttpMethods.IsGet(Request.Method))
            {
                return Ok(new { status = "success", message = "Deliverect Store Status webhook endpoint is active and listening." });
            }

            string rawJson = string.Empty;
            try
            {
                // The body is read the same way as for operations: buffered, rewound, and left as
                // an empty string if reading fails.
                Request.EnableBuffering();
                using (var reader = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    rawJson = await reader.ReadToEndAsync();
                    Request.Body.Position = 0;
                }
            }
            catch (Exception streamEx)
            {
                DebugHelper.Print("Warning: Failed reading operations request body stream: {0}", streamEx.Message);
            }

            DebugHelper.Print("================================================================================");
            DebugHelper.Print(">>> [DELIVERECT STORE STATUS WEBHOOK RECEIVED]");
            DebugHelper.Print(rawJson);
            DebugHelper.Print("================================================================================");

            try
            {
                // An empty body parses as "{}" and takes Case B. Malformed JSON throws to the
                // catch, which answers 200 with status "error" and logs nothing.
                using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson))
                {
                    var root = doc.RootElement;
                    
                    // Case A: Standard backup summary format containing a list of updates
                    if (root.ValueKind == JsonValueKind.Object && 
                        root.TryGetProperty("storeStatusSyncUpdates", out var updatesArr) && 
                        updatesArr.ValueKind == JsonValueKind.Array)
                    {
                        // Each update becomes its own tracker row, but every row stores the whole
                        // rawJson rather than just its own element. Rows are written one at a
                        // time, so an exception part way through keeps the earlier rows and drops
                        // the rest.
                        foreach (var upd in updatesArr.EnumerateArray())
                        {
                            // GetString returns null for a JSON null. A number or object in any of
                            // these string fields throws InvalidOperationException instead, which
                            // ends the loop through the outer catch.
                            string? eventTime = upd.TryGetProperty("eventTime", out var etEl) ? etEl.GetString() : null;
                            string? eventName = upd.TryGetProperty("event", out var evEl) ? evEl.GetString() : null;
                            string? sourceName = upd.TryGetProperty("source", out var srcEl) ? srcEl.GetString() : null;
                            string? sourceReason = upd.TryGetProperty("reason", out var rsnEl) && rsnEl.ValueKind != JsonValueKind.Null ? rsnEl.GetString() : null;
                            string? channelLinkId = upd.TryGetProperty("channelLinkId", out var chlEl) ? chlEl.GetString() : null;
                            string? locationId = upd.TryGetProperty("locationId", out var locEl) ? locEl.GetString() : null;
                            // channel and averagePreparationTime are kept only when they are
                            // numbers that fit in Int32. Otherwise they stay null.
                            int? channelIdVal = upd.TryGetProperty("channel", out var chEl) && chEl.ValueKind == JsonValueKind.Number && chEl.TryGetInt32(out int ch) ? ch : (int?)null;
                            int? avgPrepTime = upd.TryGetProperty("averagePreparationTime", out var avgEl) && avgEl.ValueKind == JsonValueKind.Number && avgEl.TryGetInt32(out int avg) ? avg : (int?)null;
                            
                            // The average preparation time is printed here but never passed to the
                            // tracker; prepTimeDelay stays null in the row.
                            if (avgPrepTime.HasValue)
                            {
                                DebugHelper.Print("StoreStatusWebhook: channelLinkId={0}, event={1}, averagePreparationTime={2}m", channelLinkId ?? "(none)", eventName ?? "(none)", avgPrepTime.Value);
                            }

                            DateTime? evTime = null;
                            // DateTime.TryParse uses the server's current culture and, by default,
                            // converts times that carry an offset to local time. A missing or
                            // unparsable eventTime leaves evTime null.
                            if (!string.IsNullOrWhiteSpace(eventTime) && DateTime.TryParse(eventTime, out var validEt))
                            {
                                evTime = validEt;
                            }

                            // Only storeOpened and storeClosed, compared ignoring case, set
                            // isActive to true or false. Any other event name leaves it null, and
                            // the name is still logged as the status.
                            bool? isActiveVal = null;
                            if (!string.IsNullOrWhiteSpace(eventName))
                            {
                                if (eventName.Equals("storeOpened", StringComparison.OrdinalIgnoreCase))
                                {
                                    isActiveVal = true;
                                }
                                else if (eventName.Equals("storeClosed", StringComparison.OrdinalIgnoreCase))
                                {
                                    isActiveVal = false;
                                }
                            }

                            // actionSource falls back to "Deliverect" when the update has no
                            // source. The parsed event time travels as eventDateTime, separately
                            // from the row's own creation time.
                            await DeliverectOperationsTrackerHelper.LogEventAsync(
                            webhookType: "store_status",
                            locationId: locationId,
                            channelLinkId: channelLinkId,
                            channelId: channelIdVal,
                            channelName: null,
                            operationType: "Store Availability",
                            status: eventName,
                            isActive: isActiveVal,
                            prepTimeDelay: null,
                            actionSource: sourceName ?? "Deliverect",
                            actionBy: null,
                            reason: sourceReason,
                            rawPayload: rawJson,
                            eventDateTime: evTime,
                            customerId: AppConfig.Customer_ID,
                            restaurantId: AppConfig.Restaurant_ID,
                            outletId: AppConfig.Outlet_ID
                            );
                        }
                    }
                    else
                    {
                        // Case B: Standard single event payload
                        await DeliverectOperationsTrackerHelper.LogEventAsync(
                            webhookType: "store_status",
                            locationId: null,
                            channelLinkId: null,
                            channelId: null,
                            channelName: null,
                            operationType: null,
                            status: "received",
                            isActive: null,
                            prepTimeDelay: null,
                            actionSource: "Deliverect",
                            actionBy: null,
                            reason: null,
                            rawPayload: rawJson,
                            eventDateTime: null,
                            customerId: AppConfig.Customer_ID,
                            restaurantId: AppConfig.Restaurant_ID,
                            outletId: AppConfig.Outlet_ID
                        );
                    }

                    // This point is reached for both payload shapes. An empty updates array writes
                    // no rows but still reports success.
                    return Ok(new { status = "success", message = "Store status sync update received and tracked." });
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in ReceiveStoreStatusWebhook: {0}", ex);
                // As in the operations webhook, every outcome returns HTTP 200. Failures carry
                // status "error" and the exception message.
                return Ok(new { status = "error", message = ex.Message });
            }
        }

        /// <summary>
        /// Fetches recent Deliverect operations from the local database tracker log table.
        /// </summary>
        [HttpGet("operations/recent")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRecentOperations(
            [FromQuery] int limit = 50,
            [FromQuery] string? webhookType = null,
            [FromQuery] string? status = null,
            [FromQuery] string? search = null)
        {
            try
            {
                var items = new List<object>();

                // Filters are collected as fixed SQL fragments with matching parameters, so the
                // caller's values reach the query only as parameter values, never as SQL text.
                var whereConditions = new List<string>();
                var parameters = new List<SqlParameter>();

                // A blank value or "All" in any case means no filter. Otherwise the trimmed value
                // must match the column exactly.
                if (!string.IsNullOrWhiteSpace(webhookType) && !webhookType.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    whereConditions.Add("t.Webhook_Type = @WebhookType");
                    parameters.Add(new SqlParameter("@WebhookType", SqlDbType.NVarChar, 50) { Value = webhookType.Trim() });
                }

                if (!string.IsNullOrWhiteSpace(status) && !status.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    whereConditions.Add("t.Status = @Status");
                    parameters.Add(new SqlParameter("@Status", SqlDbType.NVarChar, 100) { Value = status.Trim() });
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The search repeats the channel-name COALESCE from the SELECT, because a
                    // column alias cannot be used in WHERE. The term is wrapped in '%' on both
                    // sides, so "abc" matches anywhere in any of the four columns. A '%' or '_'
                    // typed by the caller keeps its LIKE meaning.
                    whereConditions.Add("(COALESCE(NULLIF(t.Channel_Name, ''), NULLIF(l.Channel_Link_Name, ''), dc.Channel_Name) LIKE @Search OR t.Operation_Type LIKE @Search OR t.Reason LIKE @Search OR t.Channel_Link_ID LIKE @Search)");
                    parameters.Add(new SqlParameter("@Search", SqlDbType.NVarChar, 255) { Value = "%" + search.Trim() + "%" });
                }

                // Conditions are joined with AND. For example, webhookType "outbound" with status
                // "Success" returns only successful outbound rows.
                string whereClause = whereConditions.Count > 0 ? $"WHERE {string.Join(" AND ", whereConditions)}" : "";
                // The channel name comes from the tracker row first, then the channel link's name,
                // then the channels table; NULLIF lets an empty string fall through to the next
                // source. OUTER APPLY with TOP 1 takes at most one link row per tracker row, so
                // duplicate link entries cannot multiply results. Rows are returned newest first
                // by Tracker_ID.
                var sql = $@"
                    SELECT TOP (@Limit)
                        t.Tracker_ID, t.Location_ID, t.Channel_Link_ID, t.Channel_ID,
                        COALESCE(NULLIF(t.Channel_Name, ''), NULLIF(l.Channel_Link_Name, ''), dc.Channel_Name) AS Channel_Name,
                        t.Webhook_Type, t.Operation_Type, t.Status, t.Is_Active, t.Prep_Time_Delay,
                        t.Action_Source, t.Action_By, t.Reason, t.Raw_Payload, t.Event_DateTime, t.Created_At
                    FROM DeliverectOperationsTracker t WITH (NOLOCK)
                    OUTER APPLY (
                        SELECT TOP 1 Channel_Link_Name
                        FROM dbo.DeliverectOutletChannelsLinksIDs l WITH (NOLOCK)
                        WHERE l.Channel_Link_ID = t.Channel_Link_ID
                    ) l
                    LEFT JOIN dbo.DeliverectChannels dc WITH (NOLOCK) ON dc.Channel_ID = t.Channel_ID
                    {whereClause}
                    ORDER BY t.Tracker_ID DESC;";

                using (var conn = new SqlConnection(AppConfig.POSConnString))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // The limit is clamped to the range 1 to 200: 0 becomes 1, 500 becomes
                        // 200, and the default 50 is unchanged.
                        cmd.Parameters.Add("@Limit", SqlDbType.Int).Value = Math.Clamp(limit, 1, 200);
                        foreach (var p in parameters)
                        {
                            cmd.Parameters.Add(p);
                        }

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // String columns use 'as', so NULL becomes null. The other columns
                                // are cast directly, which assumes Channel_ID and Prep_Time_Delay
                                // are int, Is_Active is bit, the dates are datetime, and
                                // Created_At is never NULL. Any other type throws and is returned
                                // as a server error.
                                items.Add(new
                                {
                                    trackerId = reader["Tracker_ID"],
                                    locationId = reader["Location_ID"] as string,
                                    channelLinkId = reader["Channel_Link_ID"] as string,
                                    channelId = reader["Channel_ID"] == DBNull.Value ? (int?)null : (int?)reader["Channel_ID"],
                                    channelName = reader["Channel_Name"] as string,
                                    webhookType = reader["Webhook_Type"] as string,
                                    operationType = reader["Operation_Type"] as string,
                                    status = reader["Status"] as string,
                                    isActive = reader["Is_Active"] == DBNull.Value ? (bool?)null : (bool?)reader["Is_Active"],
                                    prepTimeDelay = reader["Prep_Time_Delay"] == DBNull.Value ? (int?)null : (int?)reader["Prep_Time_Delay"],
                                    actionSource = reader["Action_Source"] as string,
                                    actionBy = reader["Action_By"] as string,
                                    reason = reader["Reason"] as string,
                                    rawPayload = reader["Raw_Payload"] as string,
                                    eventDateTime = reader["Event_DateTime"] == DBNull.Value ? (DateTime?)null : (DateTime?)reader["Event_DateTime"],
                                    createdAt = (DateTime)reader["Created_At"]
                                });
                            }
                        }
                    }
                }

                // count is the number of rows returned after the limit, not the total in the
                // table.
                return Ok(new
                {
                    count = items.Count,
                    operations = items
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in GetRecentOperations: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Clears the operations tracker log table.
        /// </summary>
        [HttpDelete("operations")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> ClearOperationsTracker([FromQuery] int? olderThanDays = null)
        {
            try
            {
                string sql;
                if (olderThanDays.HasValue)
                {
                    // The cutoff is the database server's clock minus that many days. 30 removes
                    // rows older than 30 days, 0 removes everything created before the query ran,
                    // and a negative value moves the cutoff into the future.
                    sql = "DELETE FROM DeliverectOperationsTracker WHERE Created_At < DATEADD(day, -@Days, GETDATE());";
                }
                else
                {
                    // Without olderThanDays, the whole table is truncated, which removes every row
                    // at once.
                    sql = "TRUNCATE TABLE DeliverectOperationsTracker;";
                }

                using (var conn = new SqlConnection(AppConfig.POSConnString))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        if (olderThanDays.HasValue)
                        {
                            cmd.Parameters.Add("@Days", SqlDbType.Int).Value = olderThanDays.Value;
                        }
                        // rowsAffected is whatever ExecuteNonQueryAsync reports for the statement.
                        // For the dated delete, that is the number of rows removed.
                        int rows = await cmd.ExecuteNonQueryAsync();
                        return Ok(new { success = true, message = "Operations tracker log purged successfully.", rowsAffected = rows });
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in ClearOperationsTracker: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// SyncFloorsURL, built during POS registration, ends in this route, and it answers both
        /// GET and POST. It returns the floor list without writing a tracker row, unlike
        /// sync-floors below.
        /// </summary>
        [HttpGet("syncFloors")]
        [HttpPost("syncFloors")]
        [ProducesResponseType(typeof(DeliverectSyncFloorsResponseDto), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSyncFloors()
        {
            try
            {
                var floors = await FetchOutletFloorsAsync();
                return Ok(new DeliverectSyncFloorsResponseDto { Floors = floors });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in GetSyncFloors: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// This reads the same sections as syncFloors, records an outbound "Sync Floors" tracker
        /// entry with the count, and returns the list. The tracker status is always "Success",
        /// because a read failure throws before the log call.
        /// </summary>
        [HttpPost("sync-floors")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> TriggerSyncFloors()
        {
            try
            {
                var floors = await FetchOutletFloorsAsync();
                // actionBy is the authenticated user's name when there is one, and "Supervisor"
                // otherwise.
                await DeliverectOperationsTrackerHelper.LogEventAsync(
                    webhookType: "outbound",
                    locationId: AppConfig.Deliverect_Location_ID,
                    channelLinkId: null,
                    channelId: null,
                    channelName: null,
                    operationType: "Sync Floors",
                    status: "Success",
                    isActive: null,
                    prepTimeDelay: null,
                    actionSource: "OmniChannel",
                    actionBy: User?.Identity?.Name ?? "Supervisor",
                    reason: $"Synchronized {floors.Count} dining section(s) with Deliverect.",
                    rawPayload: null,
                    customerId: AppConfig.Customer_ID,
                    restaurantId: AppConfig.Restaurant_ID,
                    outletId: AppConfig.Outlet_ID
                );
                return Ok(new { success = true, message = $"Successfully synchronized {floors.Count} floor section(s).", count = floors.Count, floors });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in TriggerSyncFloors: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// SyncTablesURL, built during POS registration, ends in this route, and it answers both
        /// GET and POST with the table list. No tracker row is written here.
        /// </summary>
        [HttpGet("syncTables")]
        [HttpPost("syncTables")]
        [ProducesResponseType(typeof(DeliverectSyncTablesResponseDto), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSyncTables()
        {
            try
            {
                var tables = await FetchOutletTablesAsync();
                return Ok(new DeliverectSyncTablesResponseDto { Tables = tables });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in GetSyncTables: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Like sync-floors, this reads the tables, logs an outbound "Sync Tables" entry that is
        /// always "Success", and returns the list with its count.
        /// </summary>
        [HttpPost("sync-tables")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> TriggerSyncTables()
        {
            try
            {
                var tables = await FetchOutletTablesAsync();
                await DeliverectOperationsTrackerHelper.LogEventAsync(
                    webhookType: "outbound",
                    locationId: AppConfig.Deliverect_Location_ID,
                    channelLinkId: null,
                    channelId: null,
                    channelName: null,
                    operationType: "Sync Tables",
                    status: "Success",
                    isActive: null,
                    prepTimeDelay: null,
                    actionSource: "OmniChannel",
                    actionBy: User?.Identity?.Name ?? "Supervisor",
                    reason: $"Synchronized {tables.Count} dining table(s) with Deliverect.",
                    rawPayload: null,
                    customerId: AppConfig.Customer_ID,
                    restaurantId: AppConfig.Restaurant_ID,
                    outletId: AppConfig.Outlet_ID
                );
                return Ok(new { success = true, message = $"Successfully synchronized {tables.Count} dining table(s).", count = tables.Count, tables });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("ERROR in TriggerSyncTables: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// This reads dining sections as Deliverect floors, ordered by Section_ID. Sections whose
        /// isActive is 1 or NULL are included, so rows never flagged count as active.
        /// </summary>
        private async Task<List<DeliverectFloorDto>> FetchOutletFloorsAsync()
        {
            var floors = new List<DeliverectFloorDto>();
            using (var conn = new SqlConnection(AppConfig.POSConnString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(@"
                SELECT Section_ID, Section_Name
                FROM DinnerSections WITH (NOLOCK)
                WHERE (isActive = 1 OR isActive IS NULL)
                ORDER BY Section_ID ASC;", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Convert.ToInt64 accepts int, bigint or decimal IDs, and the ID is sent
                        // as a string. A NULL Section_Name becomes "Section 12" for ID 12.
                        long id = Convert.ToInt64(reader["Section_ID"]);
                        string name = reader["Section_Name"] as string ?? $"Section {id}";
                        floors.Add(new DeliverectFloorDto { Id = id.ToString(), Name = name });
                    }
                }
            }
            return floors;
        }

        private async Task<List<DeliverectTableDto>> FetchOutletTablesAsync()
        {
            var tables = new List<DeliverectTableDto>();
            using (var conn = new SqlConnection(AppConfig.POSConnString))
            {
                await conn.OpenAsync();
                // NULLIF followed by ISNULL turns a seat count of NULL or 0 into 4, so 0 gives 4
                // and 6 stays 6. Ordering by section and then table ID keeps each floor's tables
                // together.
                using (var cmd = new SqlCommand(@"
                SELECT DT.DT_ID, DT.DT_Name, DT.Section_ID, ISNULL(NULLIF(DT.DT_Seats, 0), 4) AS Seats
                FROM DinnerTables DT WITH (NOLOCK)
                WHERE (DT.isActive = 1 OR DT.isActive IS NULL)
                ORDER BY DT.Section_ID ASC, DT.DT_ID ASC;", conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        long id = Convert.ToInt64(reader["DT_ID"]);
                        // An unnamed table becomes "Table 7" for ID 7.
                        string name = reader["DT_Name"] as string ?? $"Table {id}";
                        // A table with no Section_ID is placed on floor "1". That matches a floor
                        // from FetchOutletFloorsAsync only if an active section with ID 1 exists.
                        long floorId = reader["Section_ID"] != DBNull.Value ? Convert.ToInt64(reader["Section_ID"]) : 1;
                        long seats = Convert.ToInt64(reader["Seats"]);
                        tables.Add(new DeliverectTableDto { Id = id.ToString(), Name = name, FloorId = floorId.ToString(), Seats = seats });
                    }
                }
            }
            return tables;
        }
    }
}
