/*
 * Receives Deliverect order webhooks and the operator actions on those orders, and records them in
 * the POS SQL Server database for one configured customer, restaurant and outlet. A new order is
 * checked against existing rows by its Deliverect id, parsed, stored as New/Open and, if
 * configured, accepted after the HTTP reply has gone out. Operator actions go through
 * RunStatusActionAsync: it takes a per-order application lock, checks the board column, sends the
 * status to Deliverect first and then writes the local change in one transaction. Channel
 * cancellations take the same lock name, so the two paths run one at a time per order. Closing,
 * tipping and the account, company and history lookups work directly on the same tables.
 */
using System;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.Helpers.Deliverect;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// Every query in this controller is scoped to AppConfig.Customer_ID, Restaurant_ID and
    /// Outlet_ID. The class keeps no instance state, so all coordination between requests happens
    /// through database row locks and the named application lock in ChangeOrderStatusLockAsync.
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    public class DeliverectOrdersController : BaseApiController
    {
        /// <summary>
        /// Returns a fixed body without touching the database or Deliverect, so a successful GET
        /// only shows that routing to this action works.
        /// </summary>
        [HttpGet("webhook")]
        public IActionResult PingOrderWebhook() =>
            Ok(new { status = "active", message = "Deliverect Orders webhook is online and listening." });

        /// <summary>
        /// Each handled outcome returns 200, including duplicates, cancellations of unknown orders
        /// and orders rejected by validation. Only a payload without an _id gets a 400, and only an
        /// unexpected exception goes through ApiResultHelper.ServerError.
        /// </summary>
        [HttpPost("webhook")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> ReceiveOrderWebhook([FromBody] DeliverectOrderWebhookPayload payload)
        {
            // The Deliverect _id is the key for duplicate detection and cancellation lookup, so
            // nothing else can run without it.
            if (payload == null || string.IsNullOrWhiteSpace(payload.Id))
            {
                DebugHelper.Print("DeliverectOrdersController: Webhook received with null or empty payload.");
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Deliverect webhook payload or missing order ID (_id).");
            }

            // ==========================================
            // INBOUND ORDER WEBHOOK DEBUG LOGGING
            // ==========================================
            DebugHelper.Print("================================================================================");
            // The display id shown in the log falls back from ChannelOrderDisplayId to
            // ChannelOrderId and then to "(none)".
            DebugHelper.Print(">>> DELIVERECT WEBHOOK INBOUND: Order_ID={0}, Channel={1}, Status={2}, ChannelOrderDisplayId={3}",
                              payload.Id, payload.Channel, payload.Status, payload.ChannelOrderDisplayId ?? payload.ChannelOrderId ?? "(none)");
            DebugHelper.Print("================================================================================");

            try
            {
                // These three configured ids scope every read and write below. For example, with
                // Outlet_ID 3 a new order with Master_ID 1542 gets receipt id "3-1542".
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                // The lookup happens before the status branch, so both the cancellation path and
                // the duplicate-delivery path work from the same result.
                var existingOrder = await GetOrderByDeliverectIdAsync(customerId, restaurantId, outletId, payload.Id);

                // ==========================================
                // HANDLE ORDER CANCELLATIONS / UPDATES (Status == 100)
                // ==========================================
                if (payload.Status == 100)
                {
                    DebugHelper.Print("DeliverectOrdersController: Received Cancellation Request (Status 100) for Order_ID={0}", payload.Id);

                    // Only an order that already has a local row can be cancelled. A cancellation
                    // for an id that was never stored is still answered with 200.
                    if (existingOrder != null)
                    {
                        // Waits up to 12 seconds for the order's application lock and then runs
                        // the cancellation transaction. Only the "FinancialReview" result changes
                        // the reply message. A lock timeout throws and ends in the catch below.
                        var cancellationAction = await ApplyChannelCancellationAsync(
                            customerId,
                            restaurantId,
                            outletId,
                            existingOrder.Value.MasterId,
                            existingOrder.Value.OrderSeq,
                            payload.Id);
                        // The receipt id uses the same outlet-master format that
                        // RunStatusActionAsync sends to Deliverect, for example "3-1542".
                        string cancelledReceiptId = $"{outletId}-{existingOrder.Value.MasterId}";

                        return Ok(new
                        {
                            status = "success",
                            message = cancellationAction == "FinancialReview"
                                ? "Cancellation recorded for financial review. The closed sale and invoice were preserved."
                                : "Order cancelled locally.",
                            master_id = existingOrder.Value.MasterId,
                            order_seq = existingOrder.Value.OrderSeq,
                            receipt_id = cancelledReceiptId,
                            deliverect_order_id = payload.Id
                        });
                    }
                    else
                    {
                        DebugHelper.Print("DeliverectOrdersController: Cancellation received for unrecorded Deliverect order {0}. Acknowledged 200 OK.", payload.Id);
                        // Replying 200 here stops the request from being treated as failed,
                        // although no local change was made.
                        return Ok(new
                        {
                            status = "success",
                            message = $"Cancellation received for unrecorded Deliverect order {payload.Id}",
                            deliverect_order_id = payload.Id
                        });
                    }
                }

                // A repeated delivery of an order that is already stored is acknowledged with its
                // existing ids and is not parsed again, so a second local order is never created
                // from it.
                if (existingOrder != null)
                {
                    return AcknowledgeRegisteredOrder(
                        outletId,
                        payload.Id,
                        existingOrder.Value.MasterId,
                        existingOrder.Value.OrderSeq);
                }

                // The bound DTO is serialized again, so rawJson holds only the fields that
                // DeliverectOrderWebhookPayload models, not the exact request bytes. The same
                // string is the parser input and the raw payload kept for audit.
                string rawJson = JsonSerializer.Serialize(payload);
                DebugHelper.Print("DeliverectOrdersController: Parsing inbound order payload JSON ({0} bytes)...", rawJson.Length);

                // Parse, validate, and map the Deliverect payload
                var (parseStatus, parseError, parsedOrder) =
                    await DeliverectOrderParser.ParseOrderPayloadAsync(rawJson);

                // Any parse status other than "Success", or a null order, rejects the order. If
                // the parser gave status "Invalid" and no error text, the reason becomes "Order
                // parsing failed (Invalid)".
                if (parseStatus != "Success" || parsedOrder == null)
                {
                    string rejectionReason = !string.IsNullOrWhiteSpace(parseError)
                        ? parseError
                        : "Order parsing failed (" + parseStatus + ")";

                    DebugHelper.Print("CRITICAL: Deliverect order {0} FAILED validation (Code={1}): {2}",
                        payload.Id, parseStatus, rejectionReason);

                    // "Catalog Checker" is recorded as the actor of the status 120 rejection.
                    return AcknowledgeFailedOrder(
                        customerId,
                        restaurantId,
                        outletId,
                        payload,
                        rawJson,
                        parseStatus,
                        rejectionReason,
                        "Catalog Checker");
                }

                // A prepaid order needs a delivery company chosen at acceptance unless the parser
                // found a ReceivablesAccount greater than zero. For example, IsAlreadyPaid true
                // with ReceivablesAccount 0 sets CompanySelectionRequired, and this turns off
                // auto-accept further down.
                var intake = new DeliverectIntake(
                    AutoAccept: AppConfig.Deliverect_Auto_Accept,
                    CompanySelectionRequired: parsedOrder.IsAlreadyPaid && !(parsedOrder.ReceivablesAccount > 0),
                    RawPayload: rawJson,
                    ChannelDisplayId: payload.ChannelOrderDisplayId ?? payload.ChannelOrderId ?? string.Empty,
                    ChannelName: parsedOrder.ChannelName);

                // These values override whatever the parser set. An order starts unsent, with
                // Kitchen_Status "New" (board status 10) and Financial_Status "Open", which are
                // the only states from which RunStatusActionAsync will accept it.
                parsedOrder.CreateOrderRequest.SendToKitchen = false;
                parsedOrder.CreateOrderRequest.Kitchen_Status = "New";
                parsedOrder.CreateOrderRequest.Financial_Status = "Open";
                parsedOrder.CreateOrderRequest.Order_PayOption = "Pending";

                // Persistence gets the intake details along with the order request. Only the
                // "AlreadyRegistered" and "TableUnavailable" results are branched on below.
                OrderOperationResultDto persisted = await OrdersManagementHelper.CreateOrderWithDetailsAsync(
                    parsedOrder.CreateOrderRequest,
                    intake);

                // This catches a duplicate found during persistence instead of by the lookup
                // above, and answers it the same way as a known order.
                if (persisted.Status == "AlreadyRegistered")
                {
                    return AcknowledgeRegisteredOrder(
                        outletId,
                        payload.Id,
                        persisted.Master_ID,
                        persisted.Order_Seq);
                }

                // An order whose table cannot be used is rejected with status 120 under the actor
                // "Table Availability", just like a parse failure.
                if (persisted.Status == "TableUnavailable")
                {
                    return AcknowledgeFailedOrder(
                        customerId,
                        restaurantId,
                        outletId,
                        payload,
                        rawJson,
                        persisted.Status,
                        persisted.Message,
                        "Table Availability");
                }

                // Any result other than the two handled above is reported as a newly ingested
                // order with the returned Master_ID and Order_Seq.
                long masterId = persisted.Master_ID;
                long orderSeq = persisted.Order_Seq;
                string orderReceiptId = $"{outletId}-{masterId}";

                DebugHelper.Print("DeliverectOrdersController: SUCCESS! Order inserted -> Master_ID={0}, Order_Seq={1}, Receipt_ID={2}, Grand_Total={3}",
                    masterId, orderSeq, orderReceiptId, persisted.Value_Grand);

                // When auto-accept is off, or a company has to be selected first, the order stays
                // in the New column until an operator calls AcceptOrder.
                if (intake.AutoAccept && !intake.CompanySelectionRequired)
                {
                    // Returning a 200 response to Deliverect and then delivering the compare-and-write
                    // order transition in one isolated retried operation.
                    // Concurrent operator acceptance can therefore only cause a clean conflict/no-op.
                    Response.OnCompleted(() => AutoAcceptOrderAsync(masterId));
                }

                return Ok(new { status = "success", message = "Order ingested successfully", master_id = masterId, order_seq = orderSeq, receipt_id = orderReceiptId, deliverect_order_id = payload.Id });
            }
            catch (Exception ex)
            {
                // The full exception is printed before the generic error reply, because that reply
                // is all the caller sees.
                DebugHelper.Print($"CRITICAL ERROR in ReceiveOrderWebhook: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Gives the same body shape as a fresh ingestion, with master_id, order_seq, receipt_id
        /// and deliverect_order_id, so a redelivery gets the same ids each time.
        /// </summary>
        private IActionResult AcknowledgeRegisteredOrder(
            long outletId,
            string deliverectOrderId,
            long masterId,
            long orderSeq)
        {
            DebugHelper.Print(
                "DeliverectOrdersController: Order {0} already registered as Master_ID={1}, Order_Seq={2}.",
                deliverectOrderId,
                masterId,
                orderSeq);

            return Ok(new
            {
                status = "success",
                message = $"Order already processed (Master_ID {masterId})",
                master_id = masterId,
                order_seq = orderSeq,
                receipt_id = $"{outletId}-{masterId}",
                deliverect_order_id = deliverectOrderId
            });
        }

        /// <summary>
        /// Reports the rejection in the response body with validation_status 120 and the error code
        /// and reason. The audit row and the Deliverect callback are run through
        /// Response.OnCompleted so that neither delays the webhook reply.
        /// </summary>
        private IActionResult AcknowledgeFailedOrder(
            long customerId,
            long restaurantId,
            long outletId,
            DeliverectOrderWebhookPayload payload,
            string rawJson,
            string code,
            string reason,
            string actionBy)
        {
            // Returning HTTP 200 retires the webhook while keeping Jasmine as the merchant's only operator.
            Response.OnCompleted(async () =>
            {
                try
                {
                    // No local order exists, so Master_ID and Order_Seq are logged as 0 and the
                    // row is keyed by the Deliverect id. The reason and raw payload are stored for
                    // later inspection.
                    await DeliverectTrackerHelper.LogTransitionAsync(
                        customerId,
                        restaurantId,
                        outletId,
                        0,
                        0,
                        payload.Id,
                        120,
                        "POS Validation",
                        actionBy,
                        channelOrderDisplayId: payload.ChannelOrderDisplayId ?? payload.ChannelOrderId ?? string.Empty,
                        channelName: payload.Channel.ToString(),
                        reason: reason,
                        rawPayload: rawJson);
                }
                catch (Exception ex)
                {
                    // A failed audit write is only printed. The callback below still runs because
                    // it sits in its own try block.
                    DebugHelper.Print("DeliverectOrdersController: Failed to log rejected order " + payload.Id + ": " + ex.Message);
                }

                try
                {
                    // The 120 callback result is only logged. This method makes a single attempt.
                    var (ackStatus, ackMessage, _) =
                        await DeliverectApiClient.UpdateOrderStatusInDeliverectAsync(payload.Id, 120, string.Empty, reason);

                    DebugHelper.Print("DeliverectOrdersController: Status 120 callback for {0}: {1} - {2}",
                        payload.Id, ackStatus, ackMessage);
                }
                catch (Exception ex)
                {
                    DebugHelper.Print("DeliverectOrdersController: Status 120 callback failed for " + payload.Id + ": " + ex.Message);
                }
            });

            // The HTTP status is 200 even here, and "failed" in the body is what marks the
            // rejection.
            return Ok(new
            {
                status = "failed",
                validation_status = 120,
                error_code = code,
                error_reason = reason,
                deliverect_order_id = payload.Id
            });
        }

        // ==========================================
        // OMNICHANNEL ACTIVE ORDERS CONTROLLER
        // ==========================================

        [HttpPost("{masterId}/accept")]
        public async Task<IActionResult> AcceptOrder(
            [FromRoute] long   masterId,
            [FromQuery] string? operatorName = null,
            [FromQuery] long?  companyId     = null)
        {
            // An authenticated user name takes precedence over the operatorName query value.
            string actor = ResolveOrderActor(operatorName);
            // Status 20 moves the order from New (10) to Accepted. companyId is passed on to
            // PrepareAcceptanceAsync, which can return "CompanyRequired" for a prepaid order;
            // StatusActionResponse turns that into a 409.
            var result = await RunStatusActionAsync(
                    masterId,
                    20,
                    actor,
                    "OmniChannel / Cashier",
                    companyId);

            // The follow-up print runs after the response and takes the lock again. At that point
            // the board status is 20, which is the column status 50 requires.
            if (result.Code == "Success" && AppConfig.Deliverect_Auto_Print)
            {
                Response.OnCompleted(() => RunStatusActionAsync(masterId, 50, actor, "Auto-Print Rule"));
            }

            return StatusActionResponse(result, masterId, 20);
        }

        [HttpPost("{masterId}/reject")]
        public async Task<IActionResult> RejectOrder(
            [FromRoute] long masterId,
            [FromQuery] string reason = "Operator rejected order",
            [FromQuery] bool cancelLocalDb = true,
            [FromQuery] string? operatorName = null)
        {
            // A blank or whitespace reason becomes the default text, and any other reason is
            // trimmed before the length check.
            reason = string.IsNullOrWhiteSpace(reason) ? "Operator rejected order" : reason.Trim();
            // The limit is applied to the trimmed text. For example, 502 characters with one
            // leading and one trailing space pass.
            if (reason.Length > 500)
                return ApiResultHelper.BadRequest(HttpContext, "Use a rejection reason of up to 500 characters.");

            // With cancelLocalDb false, notifyOnly is set. Deliverect is told 110 but the local
            // order, its lines and its payments are left as they are.
            var result = await RunStatusActionAsync(
                masterId,
                110,
                ResolveOrderActor(operatorName),
                "OmniChannel / Cashier",
                reason: reason,
                notifyOnly: !cancelLocalDb);
            return StatusActionResponse(result, masterId, 110, reason, cancelLocalDb);
        }

        [HttpPost("{masterId}/send-to-kitchen")]
        public async Task<IActionResult> SendToKitchen(
            [FromRoute] long masterId,
            [FromQuery] bool? notifyOnly = null,
            [FromQuery] bool? print      = null,
            [FromQuery] string? sentBy   = null,
            [FromQuery] string? operatorName = null)
        {
            // Print-free kitchen notification applies only when notifyOnly is true and print is
            // not true. notifyOnly=true with print missing gives true; adding print=true gives
            // false, so the full kitchen send runs.
            bool kitchenOnlyPrint = notifyOnly == true && print != true;
            // operatorName is preferred over sentBy, an authenticated name overrides both, and
            // "OmniChannel Dispatcher" is used when all of them are blank.
            string actor = ResolveOrderActor(string.IsNullOrWhiteSpace(operatorName) ? sentBy : operatorName, "OmniChannel Dispatcher");
            // In notify-only mode the local step only sets Kitchen_Status instead of calling
            // SendOrderToKitchenAsync, and it may repeat on an order that is already at 50.
            var result = await RunStatusActionAsync(
                masterId,
                50,
                actor,
                kitchenOnlyPrint ? "OmniChannel Messenger" : "OmniChannel Actor",
                notifyOnly: kitchenOnlyPrint);
            return StatusActionResponse(result, masterId, 50);
        }

        [HttpPost("{masterId}/ready")]
        public async Task<IActionResult> MarkOrderReady([FromRoute] long masterId, [FromQuery] string? operatorName = null)
        {
            // Status 70 is accepted only when the board status is 50, and it sets Kitchen_Status
            // to "Ready For Service".
            var result = await RunStatusActionAsync(
                    masterId,
                    70,
                    ResolveOrderActor(operatorName),
                    "OmniChannel Packaging");
            return StatusActionResponse(result, masterId, 70);
        }

        [HttpPost("{masterId}/assign-driver")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> AssignDriver(
            [FromRoute] long masterId,
            [FromBody] AssignDriverRequestDto request,
            [FromQuery] string? operatorName = null)
        {
            try
            {
                // A null body or a blank driver name is rejected before any database access.
                if (request == null || string.IsNullOrWhiteSpace(request.DriverName))
                    return ApiResultHelper.BadRequest(HttpContext, "Driver name is required.");

                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                // This lookup has no Order_Origin filter and reads with NOLOCK, so it only
                // confirms that the Master_ID exists in this outlet.
                var order = await GetOrderByMasterIdAsync(customerId, restaurantId, outletId, masterId);
                if (order == null)
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Order {masterId} not found.");
                }

                string cleanDriverName = request.DriverName.Trim();

                // The driver name is written directly, without the status lock and without a call
                // to Deliverect. Only the local row and the tracker record the assignment.
                using (SqlConnection conn = new SqlConnection(AppConfig.POSConnString))
                {
                    await conn.OpenAsync();
                    using (SqlCommand cmd = new SqlCommand(@"
                    UPDATE OrdersMaster
                    SET Driver_Name = @DriverName
                    WHERE Customer_ID = @CustomerID
                      AND Restaurant_ID = @RestaurantID
                      AND Outlet_ID = @OutletID
                      AND Master_ID = @MasterID", conn))
                    {
                        cmd.Parameters.Add("@DriverName", SqlDbType.NVarChar, 255).Value = cleanDriverName;
                        cmd.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                        cmd.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                        cmd.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = outletId;
                        cmd.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;

                        int rows = await cmd.ExecuteNonQueryAsync();
                        // Zero affected rows means the row no longer matched between the lookup
                        // and this update.
                        if (rows == 0)
                        {
                            return ApiResultHelper.NotFound(HttpContext, $"Order {masterId} could not be updated.");
                        }
                    }
                }

                string deliverectOrderId = order.Value.DeliverectOrderId;
                long orderSeq = order.Value.OrderSeq;

                // Orders without a Deliverect id get the name update but no tracker entry.
                if (!string.IsNullOrWhiteSpace(deliverectOrderId))
                {
                    await DeliverectTrackerHelper.LogTransitionAsync(
                        customerId, restaurantId, outletId,
                        masterId, orderSeq, deliverectOrderId,
                        80, // Driver Assigned Status
                        "OmniChannel Driver Assignment",
                        ResolveOrderActor(operatorName),
                        reason: "Driver assigned: " + cleanDriverName);
                }

                // DriverId is echoed back from the request. The update above writes only
                // Driver_Name.
                return Ok(new
                {
                    success = true,
                    masterId = masterId,
                    driverName = cleanDriverName,
                    driverId = request.DriverId
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in AssignDriver for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpPost("{masterId}/finalize")]
        public async Task<IActionResult> FinalizeOrder([FromRoute] long masterId, [FromQuery] string? operatorName = null)
        {
                // Finalizing (90) is allowed only from board status 70 and sets Kitchen_Status to
                // "Finalized".
                var result = await RunStatusActionAsync(
                    masterId,
                    90,
                    ResolveOrderActor(operatorName),
                    "OmniChannel Handover");
            return StatusActionResponse(result, masterId, 90);
        }

        [HttpPost("{masterId}/prep-time")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> UpdatePreparationTime(
            [FromRoute] long masterId,
            [FromQuery] int minutes = 15,
            [FromQuery] string? operatorName = null)
        {
            try
            {
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                // The order must exist and carry a Deliverect id before the delay can be sent.
                var order = await GetOrderByMasterIdAsync(customerId, restaurantId, outletId, masterId);
                if (order == null)
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Order {masterId} not found.");
                }

                string deliverectOrderId = order.Value.DeliverectOrderId;
                if (string.IsNullOrWhiteSpace(deliverectOrderId))
                {
                    return ApiResultHelper.BadRequest(HttpContext, $"Order {masterId} is not linked to a Deliverect order.");
                }

                // minutes is forwarded as received, with 15 as the default when the query value is
                // absent.
                var (code, desc) = await DeliverectApiClient.UpdateOrderPreparationTimeAsync(deliverectOrderId, minutes);

                // The tracker row records status 50 together with the delay, but Kitchen_Status
                // itself is not changed here.
                if (code == "Success")
                {
                    await DeliverectTrackerHelper.LogTransitionAsync(
                        customerId, restaurantId, outletId,
                        masterId, order.Value.OrderSeq, deliverectOrderId,
                        50, // Under Preparation (tracker status 50)
                        "OmniChannel Prep Delay",
                        ResolveOrderActor(operatorName),
                        reason: $"Prep time delayed +{minutes}m",
                        prepTimeMinutes: minutes);
                }

                // The reply is 200 whether or not Deliverect accepted the delay. success and
                // message carry the outcome.
                return Ok(new
                {
                    success = code == "Success",
                    message = desc,
                    masterId = masterId,
                    deliverectOrderId = deliverectOrderId,
                    minutes = minutes
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in UpdatePreparationTime for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("{masterId}/tracker")]
        [ProducesResponseType(typeof(List<DeliverectTrackerEntryDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetOrderTrackerAudit([FromRoute] long masterId)
        {
            try
            {
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                // The order's existence is not checked first, so the reply is whatever trail the
                // helper returns for this Master_ID.
                var trackerHistory = await DeliverectTrackerHelper.GetAuditTrailAsync(customerId, restaurantId, outletId, masterId);
                return Ok(trackerHistory);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetOrderTrackerAudit for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("active")]
        [ProducesResponseType(typeof(List<OrderMasterDto>), 200)]
        public async Task<IActionResult> GetActiveDeliverectOrders()
        {
            try
            {
                // Only orders that are still financially Open and have Order_Origin 4 are listed,
                // which is the same origin filter the SQL in this class uses.
                var criteria = new OrderMasterFilterCriteria
                {
                    Customer_ID = AppConfig.Customer_ID,
                    Restaurant_ID = AppConfig.Restaurant_ID,
                    Outlet_ID = AppConfig.Outlet_ID,
                    Financial_Status = "Open",
                    Order_Origin = 4
                };

                var activeOrders = await OrdersFetcherHelper.FetchOmniChannelOrdersMastersAsync(criteria);
                return Ok(activeOrders);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetActiveDeliverectOrders: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("history")]
        [ProducesResponseType(typeof(OrderHistoryResult), 200)]
        public async Task<IActionResult> GetOrderHistory(
            [FromQuery] OrderHistoryQuery filter,
            CancellationToken cancellationToken)
        {
            // An invalid filter is rejected before any database work is done.
            if (!filter.IsValid())
                return ApiResultHelper.BadRequest(HttpContext, "Invalid order history filter.");

            try
            {
                var result = await OrdersFetcherHelper.FetchOrderHistoryAsync(filter, cancellationToken);
                return Ok(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that an aborted request is not logged and answered
                // as a server error.
                throw;
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetOrderHistory: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("{masterId}/details")]
        public async Task<IActionResult> GetDeliverectOrderDetails(
            [FromRoute] long masterId,
            [FromQuery] bool history = false,
            [FromQuery] bool forPrint = false)
        {
            try
            {
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                // The value 4 is passed only for history or print requests. Otherwise the fetch
                // gets null.
                var master = await OrdersFetcherHelper.FetchSingleOmniChannelOrderMasterAsync(
                    masterId,
                    customerId,
                    restaurantId,
                    outletId,
                    (history || forPrint) ? 4 : null);

                if (master == null)
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Order {masterId} not found.");
                }
                // Printing requires a financially Closed order that was not forced closed. A
                // channel cancellation sets Closed together with "Forced Closed", so a cancelled
                // order cannot print an invoice even though it is closed.
                if (forPrint && (master.Financial_Status != "Closed" || master.Kitchen_Status == "Forced Closed"))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Only a financially closed sale can print a tax invoice or accountant copy.");
                }

                // Voided lines are shown only in history for forced-closed orders. A cancellation
                // voids every line, so those orders would otherwise show no items.
                bool includeVoided = history && (master.Kitchen_Status == "Forced Closed"
                    || master.Order_PayOption == "Forced Closed");

                if (history)
                {
                    // The paid flag is filled in only when it is missing, and it is read from the
                    // intake record using the request's abort token.
                    if (master.Order_Is_Already_Paid == null)
                    {
                        master.Order_Is_Already_Paid = await OrdersFetcherHelper.FetchHistoryIntakePaidFlagAsync(
                            masterId,
                            HttpContext.RequestAborted);
                        // Collection is required only for unpaid dine-in, takeaway or
                        // direct-delivery orders.
                        master.Restaurant_Must_Collect = master.Order_Is_Already_Paid == false
                            && master.Order_Kind is OrderKinds.DineIn or OrderKinds.Takeaway or OrderKinds.DirectDelivery;
                        // The amount due never goes below zero. With Value_With_Tips 25 and
                        // Payments_Value 10 it is 15; with payments of 30 it is 0.
                        master.Collect_Amount = master.Restaurant_Must_Collect
                            ? Math.Max(0m, master.Value_With_Tips - master.Payments_Value)
                            : 0m;
                    }
                }

                var items = await OrdersFetcherHelper.FetchOrdersDetailsAsync(new OrderDetailFilterCriteria
                {
                    Customer_ID = customerId,
                    Restaurant_ID = restaurantId,
                    Outlet_ID = outletId,
                    Master_ID = masterId,
                    OnlyActive = !includeVoided
                });

                var tracker = await DeliverectTrackerHelper.GetAuditTrailAsync(customerId, restaurantId, outletId, masterId);

                List<PaymentTenderDto> payments;
                // Payments are read on their own connection with no transaction, after the master,
                // items and tracker have already been fetched.
                await using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    payments = await DeliverectSettlement.ReadPaymentsAsync(connection, null,
                        customerId, restaurantId, outletId, masterId);
                }

                // One reply combines the master row, the lines, the tracker history and the
                // payments.
                return Ok(new
                {
                    master,
                    items,
                    tracker,
                    payments
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetDeliverectOrderDetails for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("cashboxes")]
        [ProducesResponseType(typeof(List<SettlementAccountDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetCashboxAccounts()
        {
            try
            {
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;

                var accounts = new List<SettlementAccountDto>();

                using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    // Active chart-of-accounts rows in one fixed Account_ID range, read with
                    // NOLOCK and sorted by name.
                    const string query = @"
                    SELECT Account_ID, Account_Name, Account_Name_SL
                    FROM CustomersCOA WITH (NOLOCK)
                    WHERE Customer_ID = @CustomerID
                      AND Restaurant_ID = @RestaurantID
                      AND Account_ID BETWEEN 10102001 AND 10102999
                      AND isActive = 1
                    ORDER BY Account_Name;";

                    using (SqlCommand cmd = new SqlCommand(query, connection))
                    {
                        cmd.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                        cmd.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;

                        using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // AccountNamePL repeats Account_Name, while AccountNameSL stays
                                // null when the column is NULL.
                                accounts.Add(new SettlementAccountDto
                                {
                                    AccountId = Convert.ToInt64(reader.GetValue(0)),
                                    AccountName = reader.GetString(1),
                                    AccountNamePL = reader.GetString(1),
                                    AccountNameSL = reader.IsDBNull(2) ? null : reader.GetString(2)
                                });
                            }
                        }
                    }
                }

                return Ok(accounts);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetCashboxAccounts: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("settlement-accounts")]
        [ProducesResponseType(typeof(List<SettlementAccountDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetSettlementAccounts([FromQuery] string? method = null, [FromQuery] long? cashboxAccountId = null)
        {
            try
            {
                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;

                // A missing method counts as "Card". The value is trimmed, and all comparisons
                // below ignore case.
                string paymentMethod = (method ?? "Card").Trim();
                var accounts = new List<SettlementAccountDto>();

                if (string.Equals(paymentMethod, "Cash", StringComparison.OrdinalIgnoreCase))
                {
                    // Cash needs an explicit positive account id. Without one the reply is an
                    // empty list, and an inactive or unknown id also gives an empty list.
                    if (cashboxAccountId.HasValue && cashboxAccountId.Value > 0)
                    {
                        using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
                        {
                            await connection.OpenAsync();
                            const string query = @"
                            SELECT Account_ID, Account_Name, Account_Name_SL
                            FROM CustomersCOA WITH (NOLOCK)
                            WHERE Customer_ID = @CustomerID
                              AND Restaurant_ID = @RestaurantID
                              AND Account_ID = @AccountId
                              AND isActive = 1;";

                            using (SqlCommand cmd = new SqlCommand(query, connection))
                            {
                                cmd.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                                cmd.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                                cmd.Parameters.Add("@AccountId", SqlDbType.BigInt).Value = cashboxAccountId.Value;

                                using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                                {
                                    if (await reader.ReadAsync())
                                    {
                                        accounts.Add(new SettlementAccountDto
                                        {
                                            AccountId = Convert.ToInt64(reader.GetValue(0)),
                                            AccountName = reader.GetString(1),
                                            AccountNamePL = reader.GetString(1),
                                            AccountNameSL = reader.IsDBNull(2) ? null : reader.GetString(2)
                                        });
                                    }
                                }
                            }
                        }
                    }
                    return Ok(accounts);
                }

                // "Credit Customers" and "Credit" both try the cloud list first and then the local
                // chart of accounts.
                if (string.Equals(paymentMethod, "Credit Customers", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(paymentMethod, "Credit", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (var httpClient = new HttpClient())
                        {
                            // A new client with a 5-second timeout is created for each request, so
                            // a slow cloud service holds the caller for at most about that long
                            // before the local fallback.
                            httpClient.Timeout = TimeSpan.FromSeconds(5);
                            var url = $"{AppConfig.CloudServicesBaseUrl.TrimEnd('/')}/CreditCustomers/GetCreditCustomers?Restaurant_ID={restaurantId}&Status_Filter=Active&Balance_Filter=All";
                            
                            // The X-Api-Key header is added only when a key is configured.
                            if (!string.IsNullOrWhiteSpace(AppConfig.CloudServicesApiKey))
                            {
                                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", AppConfig.CloudServicesApiKey);
                            }

                            var response = await httpClient.GetAsync(url);
                            // A non-success status, or a root that is not a JSON array, falls
                            // through to the local query. A successful array returns at once, even
                            // if no element qualified.
                            if (response.IsSuccessStatusCode)
                            {
                                var json = await response.Content.ReadAsStringAsync();
                                using var doc = JsonDocument.Parse(json);
                                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var item in doc.RootElement.EnumerateArray())
                                    {
                                        long accountId = 0;
                                        if (item.TryGetProperty("Account_ID", out var accIdProp))
                                        {
                                            // GetInt64 throws on a non-numeric Account_ID, and the
                                            // catch below then leads to the local fallback.
                                            accountId = accIdProp.GetInt64();
                                        }

                                        string accName = item.TryGetProperty("CreditCustomer_Name", out var nameProp)
                                            ? (nameProp.GetString() ?? "")
                                            : "";

                                        decimal? accBalance = null;
                                        if (item.TryGetProperty("Balance", out var balProp) && balProp.ValueKind == JsonValueKind.Number)
                                        {
                                            accBalance = balProp.GetDecimal();
                                        }

                                        // Only elements with a positive Account_ID and a non-blank
                                        // name are kept. Balance is set only when it is a JSON
                                        // number.
                                        if (accountId > 0 && !string.IsNullOrWhiteSpace(accName))
                                        {
                                            accounts.Add(new SettlementAccountDto
                                            {
                                                AccountId = accountId,
                                                AccountName = accName,
                                                AccountNamePL = accName,
                                                Balance = accBalance
                                            });
                                        }
                                    }
                                    return Ok(accounts);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are printed and not returned, so the caller still gets an
                        // answer from the local chart of accounts.
                        DebugHelper.Print("Cloud CreditCustomers lookup failed (falling back to local COA): " + ex.Message);
                    }

                    // The local fallback reads a different fixed Account_ID range from the cash
                    // query.
                    using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
                    {
                        await connection.OpenAsync();
                        const string query = @"
                        SELECT Account_ID, Account_Name, Account_Name_SL
                        FROM CustomersCOA WITH (NOLOCK)
                        WHERE Customer_ID = @CustomerID
                          AND Restaurant_ID = @RestaurantID
                          AND Account_ID BETWEEN 10390001 AND 10399999
                          AND isActive = 1
                        ORDER BY Account_Name;";

                        using (SqlCommand cmd = new SqlCommand(query, connection))
                        {
                            cmd.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                            cmd.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;

                            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    accounts.Add(new SettlementAccountDto
                                    {
                                        AccountId = Convert.ToInt64(reader.GetValue(0)),
                                        AccountName = reader.GetString(1),
                                        AccountNamePL = reader.GetString(1),
                                        AccountNameSL = reader.IsDBNull(2) ? null : reader.GetString(2)
                                    });
                                }
                            }
                        }
                    }
                    return Ok(accounts);
                }

                // Every method not handled above, including the default "Card" and any unknown
                // text, uses this range. "Complimentary" switches to a second range.
                long startRange = 10301001;
                long endRange = 10301999;

                if (string.Equals(paymentMethod, "Complimentary", StringComparison.OrdinalIgnoreCase))
                {
                    startRange = 10303001;
                    endRange = 10303999;
                }

                using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    const string query = @"
                    SELECT Account_ID, Account_Name, Account_Name_SL
                    FROM CustomersCOA WITH (NOLOCK)
                    WHERE Customer_ID = @CustomerID
                      AND Restaurant_ID = @RestaurantID
                      AND Account_ID BETWEEN @StartRange AND @EndRange
                      AND isActive = 1
                    ORDER BY Account_Name;";

                    using (SqlCommand cmd = new SqlCommand(query, connection))
                    {
                        cmd.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                        cmd.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                        cmd.Parameters.Add("@StartRange", SqlDbType.BigInt).Value = startRange;
                        cmd.Parameters.Add("@EndRange", SqlDbType.BigInt).Value = endRange;

                        using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                accounts.Add(new SettlementAccountDto
                                {
                                    AccountId = Convert.ToInt64(reader.GetValue(0)),
                                    AccountName = reader.GetString(1),
                                    AccountNamePL = reader.GetString(1),
                                    AccountNameSL = reader.IsDBNull(2) ? null : reader.GetString(2)
                                });
                            }
                        }
                    }
                }
                return Ok(accounts);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetSettlementAccounts: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpGet("delivery-companies")]
        [ProducesResponseType(typeof(List<DeliveryCompanyDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetDeliveryCompanies()
        {
            try
            {
                // The local list is used first, and only its active companies are returned.
                var allCompanies = await DeliveryCompaniesCloudService.FetchFromLocalDbAsync();

                var activeList = allCompanies.Where(c => c.isActive).ToList();

                // The cloud list is requested only when no active company exists locally. An empty
                // cloud reply leaves the empty local result.
                if (activeList.Count == 0)
                {
                    var cloudCompanies = await DeliveryCompaniesCloudService.GetDeliveryCompaniesAsync();
                    if (cloudCompanies != null && cloudCompanies.Count > 0)
                    {
                        activeList = cloudCompanies.Where(c => c.isActive).ToList();
                    }
                }

                return Ok(activeList);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetDeliveryCompanies: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        [HttpPut("{masterId}/tip")]
        [ProducesResponseType(typeof(RegisterOrderTipResponseDto), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> RegisterOrderTip(
            [FromRoute] long masterId,
            [FromBody] RegisterOrderTipRequestDto request,
            CancellationToken cancellationToken)
        {
            // The pattern match rejects a null body and a null tip in one test. The tip must be
            // zero or more and fit the settlement format: 5.5 passes, and 1.2345 fails because it
            // has four decimals.
            if (masterId <= 0 || request?.OrderTips is not { } orderTips
                || orderTips < 0m || !FitsSettlementAmount(orderTips))
            {
                return ApiResultHelper.BadRequest(HttpContext,
                    "A valid order ID and a non-negative tip with up to three decimal places are required.");
            }

            // The reader, command and transaction are disposed by hand in the finally block so
            // that each early return still releases them.
            await using SqlConnection connection = new SqlConnection(AppConfig.POSConnString);
            SqlTransaction transaction = null;
            SqlCommand command = null;
            SqlDataReader reader = null;
            try
            {
                await connection.OpenAsync(cancellationToken);
                // Because the existence check and the update run in one transaction, the UPDLOCK
                // taken by the check keeps the row until commit.
                transaction = connection.BeginTransaction();
                // Tips are written only to an Origin 4, Open order of kind 1, 2 or 3 whose board
                // row records isAlreadyPaid as 0. When any condition fails, OUTPUT returns no row.
                // On success it returns the new tip and the net value plus tip.
                command = new SqlCommand(@"IF EXISTS (
    SELECT 1
    FROM dbo.OrdersMaster WITH (UPDLOCK)
    WHERE Customer_ID = @CustomerID AND Restaurant_ID = @RestaurantID
        AND Outlet_ID = @OutletID AND Master_ID = @MasterID
        AND Order_Origin = 4 AND Financial_Status = 'Open' AND Order_Kind IN (1, 2, 3)
)
BEGIN
    UPDATE OM
    SET Order_Tips = @OrderTips
    OUTPUT inserted.Order_Tips, inserted.Value_Net + COALESCE(inserted.Order_Tips, 0)
    FROM dbo.OrdersMaster OM
    INNER JOIN dbo.OmniChannel_ActiveOrders AO
        ON AO.Customer_ID = OM.Customer_ID AND AO.Restaurant_ID = OM.Restaurant_ID
        AND AO.Outlet_ID = OM.Outlet_ID AND AO.Master_ID = OM.Master_ID
    WHERE OM.Customer_ID = @CustomerID AND OM.Restaurant_ID = @RestaurantID
        AND OM.Outlet_ID = @OutletID AND OM.Master_ID = @MasterID
        AND TRY_CONVERT(bit, JSON_VALUE(AO.Operational_Payload_Json, '$.isAlreadyPaid')) = 0;
END;", connection, transaction);
                command.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = AppConfig.Customer_ID;
                command.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = AppConfig.Restaurant_ID;
                command.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = AppConfig.Outlet_ID;
                command.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;
                // Precision 12 with scale 3 holds nine integer digits, which is exactly the
                // 999,999,999.999 limit checked by FitsSettlementAmount.
                var tipParameter = command.Parameters.Add("@OrderTips", SqlDbType.Decimal);
                tipParameter.Precision = 12;
                tipParameter.Scale = 3;
                tipParameter.Value = orderTips;

                reader = await command.ExecuteReaderAsync(cancellationToken);
                bool success = await reader.ReadAsync(cancellationToken);
                // No output row means that either the existence check or the join and paid-flag
                // condition failed. Returning here without a commit leaves the transaction to roll
                // back when it is disposed.
                if (!success)
                {
                    return ApiResultHelper.BadRequest(HttpContext,
                        "Tips can only be registered on open unpaid dine-in, takeaway, or restaurant delivery orders.");
                }

                // With Value_Net 30 and a tip of 4.5, the response holds 4.5 and 34.5.
                var response = new RegisterOrderTipResponseDto(
                    reader.GetDecimal(0),
                    reader.IsDBNull(1) ? 0m : reader.GetDecimal(1));
                // The reader is closed first because the commit cannot run on this connection
                // while a data reader is still open.
                await reader.CloseAsync();

                await transaction.CommitAsync(cancellationToken);
                return Ok(response);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DebugHelper.Print($"CRITICAL ERROR in RegisterOrderTip for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
            finally
            {
                // Disposal runs in reverse order of creation. Disposing a transaction that was not
                // committed rolls it back.
                if (reader != null) await reader.DisposeAsync();
                if (command != null) await command.DisposeAsync();
                if (transaction != null) await transaction.DisposeAsync();
            }
        }

        private static bool FitsSettlementAmount(decimal amount)
        {
            // An amount passes only if it is at most 999,999,999.999 and already has three
            // decimals or fewer. 12.345 passes; 12.3456 fails because rounding gives 12.346.
            return amount <= 999999999.999m && amount == decimal.Round(amount, 3);
        }

        [HttpPost("{masterId}/close-order")]
        [ProducesResponseType(typeof(CloseOrderResponseDto), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> CloseOrder([FromRoute] long masterId, [FromBody] CloseOrderRequestDto request)
        {
            try
            {
                // The payment list must exist but may be empty, because earlier recorded payments
                // can settle the order on their own.
                if (request == null || request.Payments == null)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Payment details are required.");
                }

                bool isSplit = string.Equals(request.PaymentOption, "Split Payments", StringComparison.OrdinalIgnoreCase);
                // This early test only rejects an empty list. The full two-tender rule is checked
                // once the stored payments have been added.
                if (isSplit && request.Payments.Count == 0)
                    return ApiResultHelper.BadRequest(HttpContext, "Split settlement requires at least two payment tenders.");

                long customerId = AppConfig.Customer_ID;
                long restaurantId = AppConfig.Restaurant_ID;
                long outletId = AppConfig.Outlet_ID;

                foreach (var tender in request.Payments)
                {
                    // Every new tender needs a positive account id, a payment kind, and a positive
                    // amount that fits the three-decimal settlement format.
                    if (tender == null || tender.AccountId <= 0 || string.IsNullOrWhiteSpace(tender.PaymentKind)
                        || tender.Amount <= 0m || !FitsSettlementAmount(tender.Amount))
                    {
                        return ApiResultHelper.BadRequest(HttpContext,
                            "Each tender must have a valid account, payment kind, and positive amount with up to three decimal places.");
                    }
                }

                // The server's local time is used as Close_DateTime, as the working-date fallback
                // and in the response.
                DateTime closeDateTime = DateTime.Now;
                // Unlike ResolveOrderActor, the request's CashierName takes precedence over the
                // authenticated name, with "Operator" as the last fallback.
                string cashier = !string.IsNullOrWhiteSpace(request.CashierName)
                    ? request.CashierName.Trim()
                    : (User.Identity?.Name ?? "Operator");

                decimal totalPaid;
                List<PaymentTenderDto> committedPayments;
                string orderPayOption;
                using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                        // The UPDLOCK holds the master row for the rest of the transaction. The
                        // expected total is Value_Net plus tips, with a NULL tip counted as 0.
                        SqlCommand orderCommand = new SqlCommand(@"SELECT Order_Seq, Value_Net + COALESCE(Order_Tips, 0),
    Financial_Status, COALESCE(Integrator_Order_ID, ''), Working_Date
FROM dbo.OrdersMaster WITH (UPDLOCK)
WHERE Customer_ID = @CustomerID AND Restaurant_ID = @RestaurantID
    AND Outlet_ID = @OutletID AND Master_ID = @MasterID AND Order_Origin = 4;", connection, transaction);
                        long orderSeq;
                        string deliverectOrderId;
                        DateTime workingDate;
                        decimal expectedTotal;
                        using (orderCommand)
                        {
                            orderCommand.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                            orderCommand.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                            orderCommand.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = outletId;
                            orderCommand.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;

                            using SqlDataReader reader = await orderCommand.ExecuteReaderAsync();
                            // Returning here disposes the transaction without a commit, and the
                            // same holds for every early return below.
                            if (!await reader.ReadAsync())
                                return ApiResultHelper.NotFound(HttpContext, $"Order {masterId} not found.");

                            string financialStatus = reader.GetString(2);
                            // Only Open, Check and BeforeClose orders can be closed, and the
                            // comparison ignores case.
                            if (!string.Equals(financialStatus, "Open", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(financialStatus, "Check", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(financialStatus, "BeforeClose", StringComparison.OrdinalIgnoreCase))
                            {
                                return ApiResultHelper.BadRequest(HttpContext, $"Order {masterId} is already closed or cannot be closed.");
                            }

                            expectedTotal = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            orderSeq = Convert.ToInt64(reader.GetValue(0));
                            deliverectOrderId = reader.GetString(3);
                            // A NULL Working_Date falls back to the date of closeDateTime.
                            workingDate = reader.IsDBNull(4) ? closeDateTime.Date : reader.GetDateTime(4);
                        }
                        // Payments already stored are read inside the locked transaction, so they
                        // and the new tenders are totalled together.
                        committedPayments = await DeliverectSettlement.ReadPaymentsAsync(connection, transaction,
                            customerId, restaurantId, outletId, masterId);
                        if (committedPayments.Count == 0 && request.Payments.Count == 0)
                            return ApiResultHelper.BadRequest(HttpContext, "There are no recorded payments. Enter the payment received.");

                        // With a stored payment of 10 and a new tender of 12, totalPaid is 22 and
                        // matches an order of Value_Net 20 plus tip 2.
                        committedPayments.AddRange(request.Payments);
                        totalPaid = committedPayments.Sum(p => p.Amount);
                        // The match must be exact to the last decimal, so 21.999 against 22.000 is
                        // rejected.
                        if (totalPaid != expectedTotal)
                            return ApiResultHelper.BadRequest(HttpContext, $"Total payments ({totalPaid:0.00#}) do not match the order total including tips ({expectedTotal:0.00#}).");
                        if (isSplit && committedPayments.Count < 2)
                            return ApiResultHelper.BadRequest(HttpContext, "Split settlement requires at least two payment tenders.");

                        // Index 0 always exists here, because an empty combined list was rejected
                        // above. Split settlement records account 0 and "Split Payments"; a single
                        // tender records its own kind and account.
                        orderPayOption = committedPayments.Count > 1 ? "Split Payments" : committedPayments[0].PaymentKind;
                        long primaryAccountId = committedPayments.Count > 1 ? 0 : committedPayments[0].AccountId;

                        // The COUNT aggregate always returns one row, so both checks below always
                        // run.
                        orderCommand = new SqlCommand(@"
                            SELECT
                                COUNT(CASE WHEN isVoided = 0 THEN 1 END) AS ActiveCount,
                                COUNT(CASE WHEN isVoided = 0 AND isSent = 0 THEN 1 END) AS UnsentCount
                            FROM dbo.OrdersDetails
                            WHERE Customer_ID = @CustomerID AND Restaurant_ID = @RestaurantID
                              AND Outlet_ID = @OutletID AND Master_ID = @MasterID;", connection, transaction);
                        using (orderCommand)
                        {
                            orderCommand.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                            orderCommand.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                            orderCommand.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = outletId;
                            orderCommand.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;

                            using SqlDataReader reader = await orderCommand.ExecuteReaderAsync();
                            if (await reader.ReadAsync())
                            {
                                int activeCount = reader.GetInt32(0);
                                int unsentCount = reader.GetInt32(1);
                                // An order with no unvoided line cannot be closed, and neither can
                                // one with unvoided lines not yet sent.
                                if (activeCount <= 0)
                                    return ApiResultHelper.BadRequest(HttpContext, "Cannot close an empty order.");
                                if (unsentCount > 0)
                                    return ApiResultHelper.BadRequest(HttpContext, "Cannot close an order with unsent items.");
                            }
                        }

                        // Only the new tenders are inserted, dated with the order's working date.
                        // Stored payments are already in the table.
                        foreach (var tender in request.Payments)
                            await DeliverectSettlement.InsertPaymentAsync(connection, transaction, customerId, restaurantId, outletId, masterId, workingDate, cashier, tender);

                        // The order passes through BeforeClose with the payment details before the
                        // final Closed update in the same transaction. CompanyId replaces the
                        // stored company only when it is greater than zero.
                        orderCommand = new SqlCommand(@"
                            UPDATE OrdersMaster
                            SET Financial_Status = 'BeforeClose',
                                Close_DateTime = @CloseDateTime,
                                Cashier_Name = @CashierName,
                                Order_PayOption = @OrderPayOption,
                                Account_ID = @PrimaryAccountId,
                                Company_ID = CASE WHEN @CompanyId > 0 THEN @CompanyId ELSE Company_ID END,
                                Customer_Cash = @CustomerCash,
                                Customer_Change = @CustomerChange
                            WHERE Customer_ID = @CustomerID
                              AND Restaurant_ID = @RestaurantID
                              AND Outlet_ID = @OutletID
                              AND Master_ID = @MasterID;", connection, transaction);
                        using (orderCommand)
                        {
                            orderCommand.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                            orderCommand.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                            orderCommand.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = outletId;
                            orderCommand.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;
                            orderCommand.Parameters.Add("@CloseDateTime", SqlDbType.DateTime).Value = closeDateTime;
                            orderCommand.Parameters.Add("@CashierName", SqlDbType.NVarChar, 255).Value = cashier;
                            orderCommand.Parameters.Add("@OrderPayOption", SqlDbType.NVarChar, 255).Value = orderPayOption;
                            orderCommand.Parameters.Add("@PrimaryAccountId", SqlDbType.BigInt).Value = primaryAccountId;
                            orderCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = request.CompanyId ?? 0;
                            orderCommand.Parameters.Add("@CustomerCash", SqlDbType.Decimal).Value = request.CustomerCash;
                            orderCommand.Parameters.Add("@CustomerChange", SqlDbType.Decimal).Value = request.CustomerChange;
                            await orderCommand.ExecuteNonQueryAsync();
                        }

                        // Closing completes a table turn and removes the Deliverect board row in one database operation.
                        orderCommand = new SqlCommand(@"
                            UPDATE OrdersMaster
                            SET Financial_Status = 'Closed'
                            WHERE Customer_ID = @CustomerID
                              AND Restaurant_ID = @RestaurantID
                              AND Outlet_ID = @OutletID
                              AND Master_ID = @MasterID;

                            UPDATE dt
                            SET isOccupied = 0,
                                Table_Session_Token = NULL
                            FROM dbo.DinnerTables dt
                            INNER JOIN dbo.OrdersMaster closedOrder
                                ON closedOrder.Customer_ID = dt.Customer_ID
                                AND closedOrder.Restaurant_ID = dt.Restaurant_ID
                                AND closedOrder.Outlet_ID = dt.Outlet_ID
                                AND closedOrder.DT_ID = dt.DT_ID
                            WHERE closedOrder.Customer_ID = @CustomerID
                              AND closedOrder.Restaurant_ID = @RestaurantID
                              AND closedOrder.Outlet_ID = @OutletID
                              AND closedOrder.Master_ID = @MasterID
                              AND closedOrder.Order_Kind = 1
                              AND closedOrder.DT_ID > 0;

                            DELETE FROM dbo.OmniChannel_ActiveOrders
                            WHERE Customer_ID = @CustomerID
                              AND Restaurant_ID = @RestaurantID
                              AND Outlet_ID = @OutletID
                              AND Master_ID = @MasterID;", connection, transaction);
                        // The table is freed only for Order_Kind 1 orders that have a positive
                        // DT_ID. The board row is deleted in every case.
                        using (orderCommand)
                        {
                            orderCommand.Parameters.Add("@CustomerID", SqlDbType.BigInt).Value = customerId;
                            orderCommand.Parameters.Add("@RestaurantID", SqlDbType.BigInt).Value = restaurantId;
                            orderCommand.Parameters.Add("@OutletID", SqlDbType.BigInt).Value = outletId;
                            orderCommand.Parameters.Add("@MasterID", SqlDbType.BigInt).Value = masterId;
                            await orderCommand.ExecuteNonQueryAsync();
                        }

                        // The tracker entry is part of the same transaction, so a rollback also
                        // removes it. An example reason is "Order closed via Cash (22.00)".
                        await DeliverectTrackerHelper.WriteTransitionAsync(
                            connection, transaction, customerId, restaurantId, outletId, masterId,
                            orderSeq, deliverectOrderId, 90, "OmniChannel Financial Closure", cashier, reason: $"Order closed via {orderPayOption} ({totalPaid:N2})");

                        await transaction.CommitAsync();
                        }
                        catch (Exception ex)
                        {
                            // A failed rollback is only printed. The original exception is
                            // rethrown to the outer catch, which returns the server error.
                            try
                            {
                                await transaction.RollbackAsync();
                            }
                            catch (Exception rollbackEx)
                            {
                                DebugHelper.Print($"Rollback failed in CloseOrder for Master_ID {masterId}: {rollbackEx}");
                            }

                            DebugHelper.Print($"CRITICAL ERROR in CloseOrder transaction for Master_ID {masterId}: {ex}");
                            throw;
                        }
                    }
                }

                DebugHelper.Print($"DeliverectOrdersController: Successfully closed Master_ID {masterId} financially via {orderPayOption} ({totalPaid:N2}).");
                return Ok(new CloseOrderResponseDto
                {
                    Success = true,
                    Message = "Order closed successfully.",
                    MasterId = masterId,
                    CloseDateTime = closeDateTime,
                    TotalPaid = totalPaid,
                    Payments = committedPayments
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in CloseOrder for {masterId}: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        private string ResolveOrderActor(
            string? operatorName,
            string fallback = "Operator")
        {
            // An authenticated identity always overrides the supplied name. Both are trimmed, and
            // the fallback is used only when both are blank.
            string authenticatedName = User.Identity?.Name;
            if (!string.IsNullOrWhiteSpace(authenticatedName))
                return authenticatedName.Trim();
            if (!string.IsNullOrWhiteSpace(operatorName))
                return operatorName.Trim();
            return fallback;
        }

        /// <summary>
        /// Finds a stored Deliverect order by its integrator id within this outlet. It returns the
        /// first matching row, or null when there is none.
        /// </summary>
        private static async Task<(long MasterId, long OrderSeq, string IntegratorOrderId)?> GetOrderByDeliverectIdAsync(long customerId, long restaurantId, long outletId, string deliverectOrderId)
        {
            using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                string query = @"
                SELECT Master_ID, Order_Seq, ISNULL(Integrator_Order_ID, '') AS Integrator_Order_ID 
                FROM OrdersMaster
                WHERE Customer_ID = @Customer_ID 
                  AND Restaurant_ID = @Restaurant_ID 
                  AND Outlet_ID = @Outlet_ID 
                  AND Integrator_Name = 'Deliverect'
                  AND Integrator_Order_ID = @DeliverectOrderId;";

                using (SqlCommand cmd = new SqlCommand(query, connection))
                {
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                    // The id is trimmed before matching, so " abc " finds a row stored as "abc".
                    cmd.Parameters.Add("@DeliverectOrderId", SqlDbType.NVarChar, 500).Value = deliverectOrderId.Trim();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            long masterId = Convert.ToInt64(reader.GetValue(0));
                            long orderSeq = Convert.ToInt64(reader.GetValue(1));
                            string integratorOrderId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                            return (masterId, orderSeq, integratorOrderId);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up any order in this outlet by Master_ID, with no origin filter and with NOLOCK. A
        /// NULL integrator id comes back as an empty string.
        /// </summary>
        private static async Task<(long MasterId, long OrderSeq, string DeliverectOrderId)?> GetOrderByMasterIdAsync(long customerId, long restaurantId, long outletId, long masterId)
        {
            using (SqlConnection connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                string query = @"
                SELECT Master_ID, Order_Seq, ISNULL(Integrator_Order_ID, '') AS Integrator_Order_ID 
                FROM OrdersMaster WITH (NOLOCK) 
                WHERE Customer_ID = @Customer_ID 
                  AND Restaurant_ID = @Restaurant_ID 
                  AND Outlet_ID = @Outlet_ID 
                  AND Master_ID = @Master_ID;";

                using (SqlCommand cmd = new SqlCommand(query, connection))
                {
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                    cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            long mId = Convert.ToInt64(reader.GetValue(0));
                            long oSeq = Convert.ToInt64(reader.GetValue(1));
                            string diId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                            return (mId, oSeq, diId);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs a channel cancellation while holding the order's status lock, then releases the
        /// lock whatever the outcome.
        /// </summary>
        private static async Task<string> ApplyChannelCancellationAsync(
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            long orderSeq,
            string deliverectOrderId)
        {
            await using SqlConnection connection = new SqlConnection(AppConfig.POSConnString);
            await connection.OpenAsync();

            // This path waits up to 12,000 ms for the lock, while operator actions wait 0 ms and
            // answer "Busy". A cancellation therefore waits for a running action to finish, and an
            // action arriving during a cancellation is turned away.
            bool locked = await ChangeOrderStatusLockAsync(
                connection, customerId, restaurantId, outletId, masterId, 12000);
            if (!locked)
                throw new InvalidOperationException("Could not lock the order to process channel cancellation.");

            try
            {
                // The lock belongs to this connection's session, and the cancellation transaction
                // runs on the same connection, so it stays inside the lock.
                return await CancelInboundOrderWithAuditAsync(
                    connection, customerId, restaurantId, outletId, masterId, orderSeq,
                    deliverectOrderId, "Cancelled by Customer/Channel", "Customer/Channel", true);
            }
            finally
            {
                // An error while releasing the lock is only printed, so it cannot hide the
                // cancellation result or its exception.
                try { await ChangeOrderStatusLockAsync(connection, customerId, restaurantId, outletId, masterId, null); }
                catch (SqlException ex) { DebugHelper.Print("Deliverect cancellation lock release: {0}", ex.Message); }
            }
        }

        /// <summary>
        /// Returns "NotFound", "Cancelled", "InvalidState" or "FinancialReview". Only the
        /// "Cancelled" path voids lines, zeroes the master, deletes payments and the board row, and
        /// sends an alert.
        /// </summary>
        private static async Task<string> CancelInboundOrderWithAuditAsync(
            SqlConnection connection,
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            long orderSeq,
            string deliverectOrderId,
            string reason,
            string actor,
            bool fromWebhook)
        {
            // The transaction is created outside the try block so that the catch and the finally
            // can always roll it back or dispose it.
            SqlTransaction transaction = connection.BeginTransaction();
            try
            {
                // Webhook and operator cancellations differ only in this source label, the state
                // rule below, the tracker queue flag and the actor.
                string source = fromWebhook ? "Webhook Cancellation" : "OmniChannel / Cashier";
                // UPDLOCK with HOLDLOCK keeps the master row from changing until this transaction
                // ends.
                using var state = DeliverectSettlement.OrderCommand(@"SELECT Financial_Status, Kitchen_Status, Working_Date FROM dbo.OrdersMaster WITH (UPDLOCK, HOLDLOCK)
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
  AND Master_ID = @MasterId AND Order_Origin = 4;", connection, transaction, customerId, restaurantId, outletId, masterId);
                string financialStatus;
                string kitchenStatus;
                DateTime workingDate;
                using (var reader = await state.ExecuteReaderAsync())
                {
                    // Without a matching Origin 4 row, nothing is written and the disposed
                    // transaction rolls back.
                    if (!await reader.ReadAsync()) return "NotFound";
                    financialStatus = reader.GetString(0);
                    kitchenStatus = reader.GetString(1);
                    workingDate = reader.GetDateTime(2);
                }

                // Closed together with "Forced Closed" is the state this method leaves behind, so
                // a repeated cancellation just reports "Cancelled" again.
                if (financialStatus == "Closed" && kitchenStatus == "Forced Closed")
                    return "Cancelled";
                // An operator can cancel only an order that is still Open and New. A webhook
                // cancellation is not limited by this rule.
                if (!fromWebhook && !(financialStatus == "Open" && kitchenStatus == "New"))
                    return "InvalidState";

                // A sale that was already closed normally is kept, and only a tracker entry with
                // status 100 is added.
                if (financialStatus == "Closed")
                {
                    using var alreadyRecorded = DeliverectSettlement.OrderCommand(@"SELECT TOP (1) 1 FROM dbo.DeliverectOrdersTracker
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
  AND Master_ID = @MasterId AND Action_Source = 'Financial Review' AND New_Status = 100;",
                        connection, transaction, customerId, restaurantId, outletId, masterId);
                    // That entry is written at most once per order, however many times the channel
                    // repeats the cancellation.
                    if (await alreadyRecorded.ExecuteScalarAsync() == null)
                    {
                        await DeliverectTrackerHelper.WriteTransitionAsync(
                            connection, transaction, customerId, restaurantId, outletId, masterId,
                            orderSeq, deliverectOrderId, 100, "Financial Review", actor,
                            reason: "Channel requested cancellation after financial close. Review the payment and invoice.");
                    }
                    await transaction.CommitAsync();
                    return "FinancialReview";
                }

                // Only unvoided lines are loaded. The name columns feed the displayed name, and
                // the flags decide whether a line needs a kitchen void record.
                var activeLines = new List<(long DetailId, long ItemId, string Name, decimal Price, bool Sent, bool Printed, bool Served, bool HasRemarks, string Remarks)>();
                using var activeLinesCommand = new SqlCommand(@"
                SELECT Detail_ID, Item_ID, ISNULL(Item_Name_PL, '') AS Item_Name_PL, Item_Price, isSent, isPrinted, isServed, withRemarks, ISNULL(Remarks, '') AS Remarks, Item_Name_SL, AddOns_Names_PL, AddOns_Names_SL
                FROM OrdersDetails
                WHERE Customer_ID = @Customer_ID 
                  AND Restaurant_ID = @Restaurant_ID 
                  AND Outlet_ID = @Outlet_ID 
                  AND Master_ID = @Master_ID 
                  AND isVoided = 0;", connection, transaction);
                
                activeLinesCommand.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                activeLinesCommand.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                activeLinesCommand.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                activeLinesCommand.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

                using (SqlDataReader reader = await activeLinesCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // NULL name and add-on columns are passed as empty strings, while NULL
                        // flags count as false.
                        activeLines.Add((
                            Convert.ToInt64(reader.GetValue(0)),
                            Convert.ToInt64(reader.GetValue(1)),
                            VoidHelper.BuildFullDisplayedName(
                                reader.GetString(2),
                                reader.IsDBNull(10) ? "" : reader.GetString(10),
                                reader.IsDBNull(9) ? "" : reader.GetString(9),
                                reader.IsDBNull(11) ? "" : reader.GetString(11)),
                            reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                            !reader.IsDBNull(4) && reader.GetBoolean(4),
                            !reader.IsDBNull(5) && reader.GetBoolean(5),
                            !reader.IsDBNull(6) && reader.GetBoolean(6),
                            !reader.IsDBNull(7) && reader.GetBoolean(7),
                            reader.IsDBNull(8) ? string.Empty : reader.GetString(8)
                        ));
                    }
                }

                // Lines that were never sent or printed are simply voided below. Only
                // kitchen-visible lines also get an AfterKitchenVoids row.
                bool hasKitchenLine = activeLines.Any(l => l.Sent || l.Printed);
                DateTime voidDateTime = default;

                if (hasKitchenLine)
                {
                    // The database time is read once, so every void row from this cancellation
                    // shares one timestamp.
                    using var getDateCommand = new SqlCommand("SELECT GETDATE()", connection, transaction);
                    voidDateTime = Convert.ToDateTime(await getDateCommand.ExecuteScalarAsync());
                }

                foreach (var line in activeLines)
                {
                    if (!line.Sent && !line.Printed)
                        continue;
                    // The next AKV_ID is read under UPDLOCK, inserted and written back, so
                    // concurrent voids cannot reuse a number. With a counter of 41 the row gets 42
                    // and the counter becomes 42. A missing counter raises 50001, which rolls back
                    // the whole cancellation.
                    using var voidCommand = new SqlCommand(@"
                        DECLARE @AKV_ID bigint;
                        SELECT @AKV_ID = Counter_Value + 1 
                        FROM OutletsCounters WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)) 
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'AKV_ID';

                        IF @AKV_ID IS NULL THROW 50001, 'Void counter not found.', 1;

                        INSERT INTO AfterKitchenVoids
                        (Customer_ID, Restaurant_ID, Outlet_ID, AKV_ID, Void_WorkingDate, Void_DateTime, Void_By, Void_Reason, Master_Seq, Master_ID, Item_ID, Item_Name, Item_Price, isPrinted, isServed, withRemarks, Remarks, isNoted)
                        VALUES
                        (@Customer_ID, @Restaurant_ID, @Outlet_ID, @AKV_ID, @Void_WorkingDate, @Void_DateTime, @Void_By, @Void_Reason, @Master_Seq, @Master_ID, @Item_ID, @Item_Name, @Item_Price, @isPrinted, @isServed, @withRemarks, @Remarks, 0);

                        UPDATE OutletsCounters 
                        SET Counter_Value = @AKV_ID 
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'AKV_ID';", connection, transaction);

                    voidCommand.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    voidCommand.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    voidCommand.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                    voidCommand.Parameters.Add("@Void_WorkingDate", SqlDbType.DateTime).Value = workingDate;
                    voidCommand.Parameters.Add("@Void_DateTime", SqlDbType.DateTime).Value = voidDateTime;
                    voidCommand.Parameters.Add("@Void_By", SqlDbType.NVarChar, 255).Value = "Deliverect";
                    voidCommand.Parameters.Add("@Void_Reason", SqlDbType.NVarChar, 255).Value = reason;
                    // Order_Seq is narrowed to int for the Master_Seq column.
                    voidCommand.Parameters.Add("@Master_Seq", SqlDbType.Int).Value = (int)orderSeq;
                    voidCommand.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    voidCommand.Parameters.Add("@Item_ID", SqlDbType.BigInt).Value = line.ItemId;
                    voidCommand.Parameters.Add("@Item_Name", SqlDbType.NVarChar, 1024).Value = line.Name;
                    voidCommand.Parameters.Add("@Item_Price", SqlDbType.Decimal).Value = line.Price;
                    voidCommand.Parameters.Add("@isPrinted", SqlDbType.Bit).Value = line.Printed;
                    voidCommand.Parameters.Add("@isServed", SqlDbType.Bit).Value = line.Served;
                    voidCommand.Parameters.Add("@withRemarks", SqlDbType.Bit).Value = line.HasRemarks;
                    voidCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 255).Value = line.Remarks;
                    await voidCommand.ExecuteNonQueryAsync();
                }

                // Every unvoided line is voided, including unsent ones, and Voided_By is set to
                // 'Deliverect'.
                using (var voidCommand = new SqlCommand(@"
                    UPDATE OrdersDetails 
                    SET isVoided = 1,
                        Voided_By = 'Deliverect' 
                    WHERE Customer_ID = @Customer_ID 
                      AND Restaurant_ID = @Restaurant_ID 
                      AND Outlet_ID = @Outlet_ID 
                      AND Master_ID = @Master_ID 
                      AND isVoided = 0;", connection, transaction))
                {
                    voidCommand.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    voidCommand.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    voidCommand.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                    voidCommand.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    await voidCommand.ExecuteNonQueryAsync();
                }

                // The order is closed with Kitchen_Status and Order_PayOption set to "Forced
                // Closed", and its monetary fields are set to zero. The reason is appended to the
                // remarks: "note" becomes "note [Cancelled by Customer/Channel]".
                using (var updateOrderCommand = new SqlCommand(@"
                    UPDATE OrdersMaster
                    SET Financial_Status = 'Closed',
                        Kitchen_Status = 'Forced Closed',
                        Order_PayOption = 'Forced Closed',
                        Value_Grand = 0,
                        Delivery_Charges = 0,
                        Value_With_Delivery_Charges = 0,
                        Discount = 0,
                        Value_After_Discount = 0,
                        Tax_VAT = 0,
                        Value_Net = 0,
                        Value_ExtraFees = 0,
                        Extra_Fees_Json = NULL,
                        Value_Net_Without_VAT = 0,
                        Tax_Summary_Json = NULL,
                        Account_ID = 0,
                        Customer_Cash = 0,
                        Customer_Change = 0,
                        Order_Covers = 0,
                        Order_Selective_TAX = 0,
                        Order_Tips = 0,
                        Tentative_Cost = 0,
                        Close_DateTime = GETDATE(),
                        Cashier_Name = @Actor,
                        Master_Remarks = ISNULL(Master_Remarks, '') + ' [' + @Remarks + ']'
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Master_ID = @Master_ID;", connection, transaction))
                {
                    updateOrderCommand.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
                    updateOrderCommand.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
                    updateOrderCommand.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = outletId;
                    updateOrderCommand.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    updateOrderCommand.Parameters.Add("@Remarks", SqlDbType.NVarChar, 500).Value = reason;
                    updateOrderCommand.Parameters.Add("@Actor", SqlDbType.NVarChar, 255).Value = actor;
                    await updateOrderCommand.ExecuteNonQueryAsync();
                }

                // A channel cancellation closes the operational order regardless of paidness.
                // Remove the OrdersPayments, release the table and the active card,
                // and cancel any unsent prep notification.
                const string cancelPaymentsAndSession = @"DECLARE @CancelledPayments nvarchar(max) = (
    SELECT Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Payment_ID, Working_Date,
        Order_PayOption, Account_ID, Account_Name, Amount, Cashier_Name
    FROM dbo.OrdersPayments
    WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Master_ID = @MasterId
    ORDER BY Payment_ID FOR JSON PATH, INCLUDE_NULL_VALUES
);

DELETE FROM dbo.OrdersPayments
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Master_ID = @MasterId;

UPDATE dt SET isOccupied = 0, Table_Session_Token = NULL
FROM dbo.DinnerTables dt
INNER JOIN dbo.OrdersMaster om ON om.Customer_ID = dt.Customer_ID AND om.Restaurant_ID = dt.Restaurant_ID
    AND om.Outlet_ID = dt.Outlet_ID AND om.DT_ID = dt.DT_ID
WHERE om.Customer_ID = @CustomerId AND om.Restaurant_ID = @RestaurantId AND om.Outlet_ID = @OutletId
    AND om.Master_ID = @MasterId AND om.Order_Kind = 1 AND om.DT_ID > 0;

DELETE FROM dbo.OmniChannel_ActiveOrders
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Master_ID = @MasterId;

UPDATE dbo.DeliverectOrdersTracker SET Notify_After_Utc = NULL, Notify_Error = 'Superseded by cancellation'
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
    AND Master_ID = @MasterId AND Notify_After_Utc IS NOT NULL;

SELECT @CancelledPayments;";

                // The final SELECT returns the deleted payments as JSON before they are gone. FOR
                // JSON returns NULL when there were no payments, so the string can be null.
                string cancelledPaymentsJson;
                using (SqlCommand cancelCommand = DeliverectSettlement.OrderCommand(cancelPaymentsAndSession,
                    connection, transaction, customerId, restaurantId, outletId, masterId))
                {
                    cancelledPaymentsJson = await cancelCommand.ExecuteScalarAsync() as string;
                }

                // Status 110 is recorded with the deleted-payments JSON as its raw payload. queue
                // is true only for webhook-driven cancellations.
                await DeliverectTrackerHelper.WriteTransitionAsync(
                    connection, transaction, customerId, restaurantId, outletId, masterId,
                    orderSeq, deliverectOrderId, 110, source, actor,
                    reason: reason,
                    receiptId: $"{outletId}-{masterId}",
                    rawPayload: cancelledPaymentsJson,
                    queue: fromWebhook);

                // The commit comes before the alert, so a failed alert cannot undo the
                // cancellation.
                await transaction.CommitAsync();

                string receiptString = $"{outletId}-{masterId}";
                // The wording and title depend on whether any line had already reached the
                // kitchen.
                string alertMessage = hasKitchenLine
                    ? $"ALARM: Deliverect Order #{orderSeq} (Receipt: {receiptString}) was CANCELLED by {actor} AFTER sending to kitchen! Halt preparation immediately."
                    : $"Notice: Deliverect Order #{orderSeq} (Receipt: {receiptString}) was CANCELLED by {actor} before kitchen preparation.";
                string alertTitle = hasKitchenLine ? "Voiding" : "Order Cancellation";
                // The returned task is not awaited, so the method returns without waiting for the
                // alert to be sent.
                Helpers.CloudNotificationService.SendNotificationAsync(alertMessage, alertTitle);

                return "Cancelled";
            }
            catch (Exception ex)
            {
                // A failed rollback is only printed, and the original exception is rethrown.
                try { await transaction.RollbackAsync(); }
                catch (Exception rEx) { DebugHelper.Print($"Rollback failed in CancelInboundOrderWithAuditAsync for Master_ID {masterId}: {rEx}"); }
                DebugHelper.Print($"CRITICAL ERROR in CancelInboundOrderWithAuditAsync for Master_ID {masterId}: {ex}");
                throw;
            }
            finally
            {
                // Disposal after a commit changes nothing. After an early return it rolls the
                // transaction back.
                await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Maps an action result to HTTP. "NotFound" gives 404; "CompanyRequired", "InvalidState",
        /// "Pending" and "Busy" give 409; every other code, including Deliverect send failures and
        /// "LocalCommitFailed", gives 200 with success set only for "Success".
        /// </summary>
        private IActionResult StatusActionResponse(
            StatusActionResult result,
            long masterId,
            int status,
            string reason = null,
            bool? cancelLocalDb = null)
        {
            if (result.Code == "NotFound")
                return ApiResultHelper.NotFound(HttpContext, result.Message);

            if (result.Code is "CompanyRequired" or "InvalidState" or "Pending" or "Busy")
                return Conflict(new
                {
                    success = false,
                    code = result.Code,
                    message = result.Message
                });

            bool success = result.Code == "Success";
            string receiptId = $"{AppConfig.Outlet_ID}-{masterId}";

            // Reject replies also carry the reason, and localOrderCancelled is true only when the
            // action succeeded and local cancellation was requested.
            return Ok(status == 110
                ? new
                {
                    success,
                    code = result.Code,
                    message = result.Message,
                    master_id = masterId,
                    receipt_id = receiptId,
                    deliverect_order_id = result.DeliverectOrderId,
                    status,
                    reason,
                    localOrderCancelled = success && cancelLocalDb == true
                }
                : new
                {
                    success,
                    code = result.Code,
                    message = result.Message,
                    master_id = masterId,
                    receipt_id = receiptId,
                    deliverect_order_id = result.DeliverectOrderId,
                    status
                });
        }

        /// <summary>
        /// Runs with actor "System" and no companyId. The print step runs only after the accept
        /// returns "Success".
        /// </summary>
        private static async Task AutoAcceptOrderAsync(long masterId)
        {
            var result = await RunStatusActionAsync(masterId, 20, "System", "Auto-Accept Rule");
            if (result.Code == "Success" && AppConfig.Deliverect_Auto_Print)
                await RunStatusActionAsync(masterId, 50, "System", "Auto-Print Rule");
        }

        /// <summary>
        /// DeliverectOrderId stays null on results produced before the order row was read.
        /// </summary>
        private readonly record struct StatusActionResult(string Code, string Message, string DeliverectOrderId = null);

        /// <summary>
        /// Holds the order's status lock for the whole action. It checks the link, any pending
        /// notification and the board column, prepares the acceptance, sends the status to
        /// Deliverect, and only after Deliverect confirms does it write the local change and
        /// tracker row in one transaction.
        /// </summary>
        private static async Task<StatusActionResult> RunStatusActionAsync(
            long masterId,
            int status,
            string actor,
            string source,
            long? companyId = null,
            string reason = null,
            bool notifyOnly = false)
        {
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;
            long outletId = AppConfig.Outlet_ID;
            string receiptId = $"{outletId}-{masterId}";

            await using var connection = new SqlConnection(AppConfig.POSConnString);
            bool locked = false;
            bool confirmed = false;
            try
            {
                await connection.OpenAsync();
                // A wait of 0 means no waiting at all: a held lock returns "Busy" at once.
                locked = await ChangeOrderStatusLockAsync(connection, customerId, restaurantId, outletId, masterId, 0);
                if (!locked)
                    return new StatusActionResult("Busy", "An update for this order is already in progress.");

                // This first read has no transaction and therefore no row lock. It is checked
                // again inside the transaction before anything is written.
                var order = await ReadStatusActionOrderAsync(
                    connection,
                    null,
                    customerId,
                    restaurantId,
                    outletId,
                    masterId);
                if (order == null)
                    return new StatusActionResult("NotFound", $"Order {masterId} was not found.");

                var (orderSeq, deliverectOrderId, financialStatus, kitchenStatus) = order.Value;
                if (string.IsNullOrWhiteSpace(deliverectOrderId))
                    return new StatusActionResult("InvalidState", "This order is not linked to Deliverect.");
                // A queued notification blocks every new action except a notify-only rejection, so
                // updates reach Deliverect in order.
                if (!(notifyOnly && status == 110)
                    && await DeliverectSettlement.HasPendingNotificationAsync(
                        customerId,
                        restaurantId,
                        outletId,
                        masterId))
                {
                    return new StatusActionResult(
                        "Pending",
                        "A previous Deliverect update is pending. Try again after it is sent.");
                }

                // A repeat Accept/Ready/Served click and a stale re-print are harmless.
                int previousStatus = status switch
                {
                    20 or 110 => 10,
                    50 => 20,
                    70 => 50,
                    _ => 70
                };
                // Unknown Kitchen_Status text maps to 0, which matches no required column, so such
                // an order gets "InvalidState".
                int currentStatus = GetBoardStatus(kitchenStatus);
                // A full action repeated on an order already at the target status returns
                // "Success" without calling Deliverect again.
                if (!notifyOnly && currentStatus == status)
                    return new StatusActionResult("Success", $"Order status {status} is already recorded.", deliverectOrderId);
                // Except for a notify-only rejection, the order must be Open and in the required
                // column. A notify-only kitchen send may also come from 50. For example, Ready
                // (70) requires 50 and Finalize (90) requires 70.
                if (!(notifyOnly && status == 110)
                    && (financialStatus != "Open"
                        || (currentStatus != previousStatus && !(notifyOnly && status == 50 && currentStatus == 50))))
                    return new StatusActionResult("InvalidState", "The order is no longer in the required column. Refresh the board.");

                DeliverectSettlement.Acceptance acceptance = null;
                // Acceptance is prepared before the Deliverect call, so a missing company stops
                // the action before anything is sent.
                if (status == 20)
                {
                    var (acceptStatus, preparedAcceptance) = await DeliverectSettlement.PrepareAcceptanceAsync(
                        connection, customerId, restaurantId, outletId, masterId, companyId);
                    if (acceptStatus == "CompanyRequired")
                        return new StatusActionResult(acceptStatus,
                            "Select a delivery company with a receivables account before accepting this prepaid order.");
                    if (preparedAcceptance == null)
                        return new StatusActionResult("InvalidState", "This order can no longer be accepted.");
                    acceptance = preparedAcceptance;
                }

                // Acknowledge Deliverect first and only then commit Jasmine's status, audit, and side effects together.
                // A rejected Deliverect update can never move the POS out of step with the channel.
                var (sendStatus, sendMessage, _) =
                    await DeliverectApiClient.UpdateOrderStatusInDeliverectAsync(
                        deliverectOrderId, status, receiptId, reason);
                // The failure code from Deliverect is passed back as it is. Unless it is one of
                // the conflict codes, the operator receives a 200 with success false.
                if (sendStatus != "Success")
                {
                    DebugHelper.Print("Deliverect status {0} for receipt {1} failed: {2}", status, receiptId, sendMessage);
                    return new StatusActionResult(sendStatus, sendMessage, deliverectOrderId);
                }
                // From this point a failure means Deliverect already has the status, which is why
                // the catch reports "LocalCommitFailed".
                confirmed = true;

                if (status == 110)
                {
                    // A notify-only rejection ends here with no local write and no tracker entry.
                    if (!notifyOnly)
                    {
                        string cancellationAction = await CancelInboundOrderWithAuditAsync(
                            connection,
                            customerId,
                            restaurantId,
                            outletId,
                            masterId,
                            orderSeq,
                            deliverectOrderId,
                            reason,
                            actor,
                            false);
                        // For an operator rejection, any result other than "Cancelled" (such as
                        // "InvalidState" once the order has left New) throws and becomes
                        // "LocalCommitFailed".
                        if (cancellationAction != "Cancelled")
                            throw new InvalidOperationException("The order changed before rejection could be saved.");
                    }
                }
                else
                {
                    // This transaction contains local writes only; the operator has an explicit unambiguous failure response.
                    await using var transaction = connection.BeginTransaction();

                    // This read takes UPDLOCK and HOLDLOCK, so the state compared below cannot
                    // change before commit.
                    var commitOrder = await ReadStatusActionOrderAsync(
                        connection,
                        transaction,
                        customerId,
                        restaurantId,
                        outletId,
                        masterId);
                    // The board column is compared with the one read before the Deliverect call,
                    // so a change from outside this lock aborts the write.
                    if (commitOrder == null || commitOrder.Value.FinancialStatus != "Open"
                            || GetBoardStatus(commitOrder.Value.KitchenStatus) != currentStatus)
                    {
                    throw new InvalidOperationException("The order changed before the confirmed status could be saved.");
                    }

                    // Status 20 always has a prepared acceptance, so accept never reaches the
                    // plain Kitchen_Status update.
                    if (acceptance != null)
                    {
                        await DeliverectSettlement.ApplyAcceptanceAsync(
                            connection, transaction, customerId, restaurantId, outletId, masterId, acceptance, actor);
                    }
                    else if (status == 50 && !notifyOnly)
                    {
                        // A full kitchen send goes through SendOrderToKitchenAsync inside this
                        // transaction.
                        await OrdersManagementHelper.SendOrderToKitchenAsync(
                                connection,
                                transaction,
                                customerId,
                                restaurantId,
                                outletId,
                                masterId,
                                actor,
                                printingOptions: null,
                                dispatchTime: null);
                    }
                    else
                    {
                        await using var command = DeliverectSettlement.OrderCommand(
                            @"UPDATE dbo.OrdersMaster SET Kitchen_Status = @KitchenStatus
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId
  AND Outlet_ID = @OutletId AND Master_ID = @MasterId;",
                            connection,
                            transaction,
                            customerId,
                            restaurantId,
                            outletId,
                            masterId);
                        // Status 50 sets "Under Preparation", 70 sets "Ready For Service", and
                        // every other status reaching here sets "Finalized".
                        string newKitchenStatus = status == 50 ? "Under Preparation"
                            : status == 70 ? "Ready For Service" : "Finalized";
                        command.Parameters.Add("@KitchenStatus", SqlDbType.NVarChar, 50).Value = newKitchenStatus;
                        await command.ExecuteNonQueryAsync();
                    }

                    // The tracker entry records both the previous and new status, and it commits
                    // together with the order change.
                    await DeliverectTrackerHelper.WriteTransitionAsync(
                        connection, transaction, customerId, restaurantId, outletId, masterId,
                        orderSeq, deliverectOrderId, status, source, actor,
                        previousStatus,
                        receiptId: receiptId);
                    await transaction.CommitAsync();
                }

                // Accept and reject use fixed messages. Other statuses pass on Deliverect's reply
                // message.
                return new StatusActionResult("Success",
                    status == 20 ? "Order accepted." : status == 110 ? "Order rejected." : sendMessage,
                    deliverectOrderId);
            }
            catch (Exception ex)
            {
                // confirmed decides which message the operator gets: Deliverect has the status but
                // the local save failed, or nothing was completed.
                DebugHelper.Print("Deliverect order status {0}, receipt {1}, confirmed {2}: {3}",
                    status, receiptId, confirmed, ex);
                return confirmed
                    ? new StatusActionResult("LocalCommitFailed",
                        $"Deliverect confirmed status {status} for receipt {receiptId}, but Jasmine could not save it. Contact support with this receipt.")
                    : new StatusActionResult("Error",
                        $"Jasmine could not complete status {status} for receipt {receiptId}. Check the Local API log.");
            }
            finally
            {
                // The lock is released only if this call acquired it, and a failed release is only
                // printed.
                if (locked)
                {
                    try { await ChangeOrderStatusLockAsync(connection, customerId, restaurantId, outletId, masterId, null); }
                    catch (SqlException ex) { DebugHelper.Print("Deliverect status lock release: {0}", ex.Message); }
                }
            }
        }

        /// <summary>
        /// A null wait releases the lock; any number acquires it exclusively for the session,
        /// waiting that many milliseconds. It returns true for a release and for a granted
        /// acquisition.
        /// </summary>
        private static async Task<bool> ChangeOrderStatusLockAsync(
            SqlConnection connection,
            long customerId,
            long restaurantId,
            long outletId,
            long masterId,
            int? waitMilliseconds)
        {
            // The name makes one lock per order, for example "Deliverect Status:1:2:3:1542".
            // Cancellations and status actions share it.
            string resource = $"Deliverect Status:{customerId}:{restaurantId}:{outletId}:{masterId}";
            string sql = waitMilliseconds == null
                ? "EXEC sys.sp_releaseapplock @Resource = @Resource, @LockOwner = 'Session';"
                : @"DECLARE @Result int;
EXEC @Result = sys.sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive',
    @LockOwner = 'Session', @LockTimeout = @Wait;
SELECT @Result;";
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = resource;
            if (waitMilliseconds == null)
            {
                await command.ExecuteNonQueryAsync();
                return true;
            }
            command.Parameters.Add("@Wait", SqlDbType.Int).Value = waitMilliseconds.Value;
            object result = await command.ExecuteScalarAsync();
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative value on
            // timeout, deadlock or error, so only results of 0 or more count as locked.
            return Convert.ToInt32(result) >= 0;
        }

        /// <summary>
        /// Reads the fields that every status action checks, for an Origin 4 order only. It returns
        /// null when there is no such row.
        /// </summary>
        private static async Task<(long OrderSeq, string DeliverectOrderId, string FinancialStatus, string KitchenStatus)?> ReadStatusActionOrderAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            long customerId,
            long restaurantId,
            long outletId,
            long masterId)
        {
            // Lock hints are added only inside a transaction, where UPDLOCK with HOLDLOCK keeps
            // the row until commit.
            string lockClause = transaction == null ? string.Empty : "WITH (UPDLOCK, HOLDLOCK)";
            string sql = $@"SELECT Order_Seq, Integrator_Order_ID, Financial_Status, Kitchen_Status
FROM dbo.OrdersMaster {lockClause}
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId
  AND Outlet_ID = @OutletId AND Master_ID = @MasterId AND Order_Origin = 4;";
            await using var command = DeliverectSettlement.OrderCommand(sql, connection, transaction,
                customerId, restaurantId, outletId, masterId);
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return null;

            // NULL text columns come back as empty strings. An empty integrator id makes the
            // caller answer "not linked", and an empty kitchen status maps to board status 0.
            return (
                Convert.ToInt64(reader.GetValue(0)),
                reader[1] as string ?? string.Empty,
                reader[2] as string ?? string.Empty,
                reader[3] as string ?? string.Empty);
        }

        /// <summary>
        /// Maps Kitchen_Status text to a board column, ignoring case and surrounding spaces. "Under
        /// Preparation", "PREPERATION", "Sent" and "Printed" all give 50; "Served" gives 70;
        /// unknown text gives 0.
        /// </summary>
        private static int GetBoardStatus(string kitchenStatus)
        {
            return kitchenStatus.Trim().ToUpperInvariant() switch
            {
                "NEW" => 10,
                "ACCEPTED" => 20,
                "UNDER PREPERATION" or "UNDER PREPARATION" or "PREPARING"
                    or "PRINTED" or "SENT" => 50,
                "READY FOR SERVICE" or "READY" or "SERVED" => 70,
                "FINALIZED" => 90,
                "FORCED CLOSED" => 110,
                _ => 0
            };
        }
    }
}
