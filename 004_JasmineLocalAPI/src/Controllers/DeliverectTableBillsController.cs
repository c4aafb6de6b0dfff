/*
 * Exposes the point-of-sale bills to Deliverect and records partial or full payments that
 * Deliverect sends against them. The GET endpoint hands the query filters to TableBillsHelper and
 * returns its bill list as is. The POST endpoint picks a bill id from the route, query or body and
 * parses it to a Master_ID. It then runs the order read, balance check and payment insert in one
 * SQL transaction. Once that transaction commits, it re-reads the bill through the same helper so
 * the response shows the new payment. Customer, restaurant and outlet keys always come from
 * AppConfig, never from the request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// API controller for the Deliverect bill routes; both actions use absolute route templates, so
    /// they do not depend on any route prefix from the base class.
    /// </summary>
    public class DeliverectTableBillsController : BaseApiController
    {
        /// <summary>
        /// Lists bills for the configured outlet, optionally narrowed by tableId and billId; the
        /// location is always AppConfig.Outlet_ID.
        /// </summary>
        [HttpGet("/api/v1/TableBills/deliverect/bills")]
        [ProducesResponseType(typeof(List<DeliverectBillDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetDeliverectBills(
            [FromQuery] string? locationId = null,
            [FromQuery] string? tableId = null,
            [FromQuery] string? billId = null)
        {
            try
            {
                // Any exception from the helper becomes a 500 through the catch below, so callers
                // never get a partial list.
                var bills = await TableBillsHelper.GetBillsForDeliverectAsync(AppConfig.Outlet_ID, tableId, billId);

                return Ok(bills);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("DeliverectTableBillsController.GetDeliverectBills error: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Two routes share this action, so the bill id can sit in the path or be supplied another
        /// way.
        /// </summary>
        [HttpPost("/api/v1/TableBills/deliverect/billPayments")]
        [HttpPost("/api/v1/TableBills/deliverect/billPayments/{routeBillId}")]
        [ProducesResponseType(typeof(DeliverectBillDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> PostDeliverectBillPayment(
            [FromBody] DeliverectBillPaymentRequest request,
            [FromRoute] string? routeBillId = null,
            [FromQuery] string? billId = null)
        {
            // Bill id precedence: a non-blank route value wins, then a non-blank query value, then
            // body billId, then body id. For example, route "7-15" with body billId "7-99" uses
            // "7-15".
            string effectiveBillId = string.IsNullOrWhiteSpace(routeBillId)
                ? (string.IsNullOrWhiteSpace(billId)
                    ? request?.BillId ?? request?.Id ?? string.Empty
                    : billId)
                : routeBillId;

            if (string.IsNullOrWhiteSpace(effectiveBillId))
            {
                return ApiResultHelper.BadRequest(HttpContext, "billId is required.");
            }

            // Accepts either a bare Master_ID or an "outlet-master" string; see
            // TryParseBillMasterId.
            if (!TryParseBillMasterId(effectiveBillId, out long masterId))
            {
                return ApiResultHelper.BadRequest(
                    HttpContext,
                    $"Invalid billId '{effectiveBillId}'. Expected '{{outletId}}-{{masterId}}' or numeric Master_ID.");
            }

            // Amount is an integer in minor units, so zero or negative values are rejected here
            // before any database work. The null check on request comes after the id checks
            // because the id expression above already tolerates a null body.
            if (request == null || request.Amount <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Positive minor-unit amount is required.");
            }

            try
            {
                // Looks the bill up under its canonical "{outlet}-{masterId}" form, whatever form
                // the caller sent, both to return 404 early and to learn the bill's DecimalDigits.
                var beforeBills = await TableBillsHelper.GetBillsForDeliverectAsync(
                    AppConfig.Outlet_ID,
                    tableId: null,
                    billId: $"{AppConfig.Outlet_ID}-{masterId}");

                if (beforeBills.Count == 0)
                {
                    return ApiResultHelper.NotFound(HttpContext, $"Bill '{effectiveBillId}' not found.");
                }

                var billBefore = beforeBills[0];
                // A positive DecimalDigits in the request overrides the bill's own. Worked
                // example: Amount 1250 with 2 digits gives divisor 100 and paymentAmount 12.50.
                int decimals = request.DecimalDigits > 0 ? request.DecimalDigits : billBefore.DecimalDigits;
                decimal divisor = (decimal)Math.Pow(10, decimals);
                decimal paymentAmount = Math.Round(request.Amount / divisor, decimals, MidpointRounding.AwayFromZero);

                await using var conn = new SqlConnection(AppConfig.POSConnString);
                await conn.OpenAsync();
                // The order read, the balance check and the payment insert share this transaction,
                // so a rejection at any step rolls back everything done so far. The order row stays
                // locked until the end, so a second payment on the bill waits and sees this one.
                await using SqlTransaction tx = (SqlTransaction)await conn.BeginTransactionAsync();

                // Declared outside the reader block so the values survive after the reader and
                // command are disposed.
                DateTime workingDate;
                decimal valueNet;
                string financialStatus;

                await using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 Working_Date, ISNULL(Value_Net, 0) AS Value_Net, Financial_Status
                    FROM dbo.OrdersMaster WITH (UPDLOCK, HOLDLOCK)
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Master_ID = @Master_ID;", conn, tx))
                {
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = AppConfig.Customer_ID;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = AppConfig.Restaurant_ID;
                    cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = AppConfig.Outlet_ID;
                    cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;

                    await using var reader = await cmd.ExecuteReaderAsync();
                    // If no order row exists, the reader is closed before the rollback is sent,
                    // because SqlClient cannot run another command on the connection while a
                    // reader is still open.
                    if (!await reader.ReadAsync())
                    {
                        await reader.CloseAsync();
                        await tx.RollbackAsync();
                        return ApiResultHelper.NotFound(HttpContext, $"Order Master_ID={masterId} not found.");
                    }

                    workingDate = reader.GetDateTime(0);
                    valueNet = reader.GetDecimal(1);
                    // A NULL Financial_Status counts as "Open", so it passes the closed check
                    // below.
                    financialStatus = reader.IsDBNull(2) ? "Open" : reader.GetString(2);
                }

                // Only these two statuses, compared case-insensitively, block a payment; any other
                // status proceeds.
                if (string.Equals(financialStatus, "Closed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(financialStatus, "Forced Closed", StringComparison.OrdinalIgnoreCase))
                {
                    await tx.RollbackAsync();
                    return ApiResultHelper.BadRequest(
                        HttpContext,
                        $"Bill '{effectiveBillId}' is already {financialStatus}.");
                }

                decimal paidSoFar;
                await using (var cmd = new SqlCommand(@"
                    SELECT ISNULL(SUM(Amount), 0)
                    FROM dbo.OrdersPayments
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Master_ID = @Master_ID;", conn, tx))
                {
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = AppConfig.Customer_ID;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = AppConfig.Restaurant_ID;
                    cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = AppConfig.Outlet_ID;
                    cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    // ISNULL makes the sum 0 when the order has no payments yet, so Convert never
                    // sees DBNull.
                    paidSoFar = Convert.ToDecimal(await cmd.ExecuteScalarAsync());
                }

                // Balance is clamped at zero, so an already overpaid order rejects every further
                // payment. Example: Value_Net 40.00 and 25.00 already paid leave 15.00, so 12.50
                // is accepted, 15.00 is accepted and 20.00 is rejected.
                decimal balance = Math.Max(0m, valueNet - paidSoFar);
                if (paymentAmount > balance)
                {
                    await tx.RollbackAsync();
                    return ApiResultHelper.BadRequest(
                        HttpContext,
                        $"Payment amount ({paymentAmount:0.00}) exceeds remaining balance ({balance:0.00}).");
                }

                // The label shown on the payment is the trimmed name if present, otherwise the
                // trimmed payment method, otherwise "Deliverect Pay". It is written to both
                // Order_PayOption and Account_Name.
                string payOption = !string.IsNullOrWhiteSpace(request.Name)
                    ? request.Name.Trim()
                    : !string.IsNullOrWhiteSpace(request.PaymentMethod)
                        ? request.PaymentMethod.Trim()
                        : "Deliverect Pay";

                // UPDLOCK holds the counter row until the transaction ends, so concurrent payments
                // on this outlet are serialised and each gets the next Payment_ID. When no counter
                // row exists, the payment is numbered 1 and the row is created with that value.
                await using (var cmd = new SqlCommand(@"
                    DECLARE @Payment_ID bigint;
                    SELECT @Payment_ID = Counter_Value + 1
                    FROM dbo.OutletsCounters WITH (UPDLOCK)
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'Payment_ID';

                    IF @Payment_ID IS NULL
                    BEGIN
                        SET @Payment_ID = 1;
                        INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value)
                        VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, 'Payment_ID', @Payment_ID);
                    END
                    ELSE
                        UPDATE dbo.OutletsCounters
                        SET Counter_Value = @Payment_ID
                        WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID AND Outlet_ID = @Outlet_ID AND Counter_Kind = 'Payment_ID';

                    INSERT INTO dbo.OrdersPayments
                        (Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Payment_ID, Working_Date, Order_PayOption, Account_ID, Account_Name, Amount, Cashier_Name)
                    VALUES
                        (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Master_ID, @Payment_ID, @Working_Date, @PayOption, 0, @PayOption, @Amount, N'Deliverect');", conn, tx))
                {
                    cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = AppConfig.Customer_ID;
                    cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = AppConfig.Restaurant_ID;
                    cmd.Parameters.Add("@Outlet_ID", SqlDbType.BigInt).Value = AppConfig.Outlet_ID;
                    cmd.Parameters.Add("@Master_ID", SqlDbType.BigInt).Value = masterId;
                    // The payment takes the order's Working_Date rather than the current time, so
                    // it stays in the same business day as the order.
                    cmd.Parameters.Add("@Working_Date", SqlDbType.DateTime).Value = workingDate;
                    cmd.Parameters.Add("@PayOption", SqlDbType.NVarChar, 255).Value = payOption;
                    cmd.Parameters.Add("@Amount", SqlDbType.Decimal).Value = paymentAmount;
                    await cmd.ExecuteNonQueryAsync();
                }

                // Commit releases the order and counter locks. If anything above threw before this
                // point, disposing the uncommitted transaction rolls it back.
                await tx.CommitAsync();

                // The bill is read after the commit so the returned totals include this payment.
                // If that read finds nothing, the earlier snapshot is returned instead.
                var afterBills = await TableBillsHelper.GetBillsForDeliverectAsync(
                    AppConfig.Outlet_ID,
                    tableId: null,
                    billId: $"{AppConfig.Outlet_ID}-{masterId}");

                return Ok(afterBills.Count > 0 ? afterBills[0] : billBefore);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("DeliverectTableBillsController.PostDeliverectBillPayment error: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// First tries the whole trimmed string as a positive number, so "345" gives 345. Otherwise
        /// it parses the text after the last dash, so "12-345" also gives 345. The part before the
        /// dash is never compared with the configured outlet, and text such as "abc-" or "12-0"
        /// fails.
        /// </summary>
        private static bool TryParseBillMasterId(string billId, out long masterId)
        {
            masterId = 0;

            if (long.TryParse(billId.Trim(), out masterId) && masterId > 0)
            {
                return true;
            }

            int separatorIndex = billId.LastIndexOf('-');
            return separatorIndex >= 0
                && separatorIndex + 1 < billId.Length
                && long.TryParse(billId[(separatorIndex + 1)..], out masterId)
                && masterId > 0;
        }

        /// <summary>
        /// JSON body for the payment endpoint; amounts are integers in minor units that are scaled
        /// by decimalDigits.
        /// </summary>
        public sealed class DeliverectBillPaymentRequest
        {
            [JsonPropertyName("billId")]
            public string? BillId { get; set; }

            [JsonPropertyName("id")]
            public string? Id { get; set; }

            /// <summary>
            /// Must be positive; for example 1250 with decimalDigits 2 means 12.50.
            /// </summary>
            [JsonPropertyName("amount")]
            public int Amount { get; set; }

            [JsonPropertyName("tip")]
            public int Tip { get; set; }

            /// <summary>
            /// Zero or an omitted value means the bill's own decimal digits are used.
            /// </summary>
            [JsonPropertyName("decimalDigits")]
            public int DecimalDigits { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            /// <summary>
            /// Used as the payment label only when name is blank.
            /// </summary>
            [JsonPropertyName("paymentMethod")]
            public string? PaymentMethod { get; set; }
        }
    }
}
