/*
 * Serves a restaurant's extra-fee templates and recalculates the tax totals of a stored order.
 * GetRestaurantFees resolves the customer and restaurant IDs, asks
 * TryFetchCloudRestaurantFeesAsync for the cloud copy, and reads the same list from the local POS
 * database through QueryLocalRestaurantFeesAsync only when that call returns null.
 * TestRecalculateOrderTax reads one OrdersMaster header and its Extra_Fees_Json, turns the stored
 * fees into TaxFeeInput items, and passes them with the header amounts to
 * TaxCalculatorHelper.Calculate. It then writes the new VAT, net totals and tax summary back to
 * the same row. Connection strings and cloud settings come from AppConfig, and the controller
 * itself keeps only the injected client factory and the static JSON options.
 */
using System.Text;
using System.Net.Http;
using System.Text.Json;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Controllers;

/// <summary>
/// Customer finance: restaurant extra fees master and order tax recalculation.
///
/// GetRestaurantFees follows the same sync-ASAP pattern as
/// RestaurantSettingsController: try cloud first, fall back to local.
/// </summary>
public class ExtraFeesController : BaseApiController
{
    /// <summary>
    /// Used only for the cloud fee request. Each call to CreateClient hands back its own
    /// HttpClient, so the per-request timeout set later does not leak into other callers.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Static and shared by every request. Case-insensitive matching lets cloud JSON property names
    /// that differ from the DTO's property names only in letter case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions _cloudJsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The factory comes from dependency injection. The constructor stores it and does no other
    /// work.
    /// </summary>
    public ExtraFeesController(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// List outlet-level extra fee templates. Cloud-first with local
    /// fallback (same pattern as RestaurantSettingsController.GetPrinting).
    /// </summary>
    [HttpGet("GetRestaurantFees")]
    [ProducesResponseType(typeof(List<RestaurantFeeDto>), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetRestaurantFees(
        [FromQuery] long? Customer_ID = null,
        [FromQuery] long? Restaurant_ID = null,
        [FromQuery] bool activeOnly = true)
    {
        // Any exception from the local query, including a failed connection or a NULL in a column
        // read without a null check, ends up in the catch below as a 500.
        try
        {
            // A null query value falls back to the configured ID, but an explicit 0 is kept. With
            // Restaurant_ID=0 the cloud call is skipped, and the local query drops its restaurant
            // filter and returns fees for every restaurant.
            long customerId = Customer_ID ?? AppConfig.Customer_ID;
            long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;

            // 1) Prefer cloud.
            var cloudResult = await TryFetchCloudRestaurantFeesAsync(customerId, restaurantId, activeOnly);
            // A non-null result wins even when it is an empty list. An empty cloud answer is
            // therefore returned as is and does not trigger the local fallback.
            if (cloudResult is not null)
                return Ok(cloudResult);

            // 2) Cloud unreachable / unconfigured / non-2xx — fall back to local.
            var local = await QueryLocalRestaurantFeesAsync(customerId, restaurantId, activeOnly);
            return Ok(local);
        }
        catch (Exception ex)
        {
            // The full exception, stack trace included, goes to the debug log. The caller gets the
            // error shape built by ApiResultHelper.ServerError.
            DebugHelper.Print($"ERROR in ExtraFeesController.GetRestaurantFees: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }

    /// <summary>
    /// Attempt to fetch restaurant fees from cloud. Returns null (never throws) when
    /// cloud is unconfigured, unreachable, or returns non-2xx — callers MUST fall
    /// back to local in that case.
    /// </summary>
    private async Task<List<RestaurantFeeDto>?> TryFetchCloudRestaurantFeesAsync(
        long customerId, long restaurantId, bool activeOnly)
    {
        // These checks run before the try block. A restaurant ID of zero or less, or a blank base
        // URL or API key, skips the network entirely and sends the caller straight to the local
        // query.
        if (restaurantId <= 0 ||
            string.IsNullOrWhiteSpace(AppConfig.CloudServicesBaseUrl) ||
            string.IsNullOrWhiteSpace(AppConfig.CloudServicesApiKey))
            return null;

        try
        {
            string baseUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/";
            string url = $"{baseUrl}RestaurantSettings/GetRestaurantFees?Restaurant_ID={restaurantId}&activeOnly={(activeOnly ? "true" : "false")}";
            // The customer filter is added only for positive IDs, so a zero customer ID asks the
            // cloud for the restaurant's fees without a customer restriction.
            if (customerId > 0) url += $"&Customer_ID={customerId}";

            var client = _httpClientFactory.CreateClient();
            // The five-second cap bounds how long a slow or unreachable cloud can delay the
            // answer. A timeout throws, the catch turns it into null, and the local query then
            // runs.
            client.Timeout = TimeSpan.FromSeconds(5);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation sends the key exactly as configured, without header format
            // checks.
            request.Headers.TryAddWithoutValidation("X-Api-Key", AppConfig.CloudServicesApiKey);

            // The request is tied to the incoming request's abort token. If the caller
            // disconnects, the cancellation exception is caught below and treated like any other
            // cloud failure.
            using var response = await client.SendAsync(request, HttpContext.RequestAborted);
            // Any non-2xx status code, including 404 and 401, falls back to local data rather than
            // surfacing an error.
            if (!response.IsSuccessStatusCode)
            {
                DebugHelper.Print($"ExtraFeesController cloud fetch returned {(int)response.StatusCode}; falling back to JasmineLocal.");
                return null;
            }

            string json = await response.Content.ReadAsStringAsync(HttpContext.RequestAborted);
            // A body containing the JSON literal null deserializes to null and is replaced with an
            // empty list. That case counts as a successful cloud answer, not a fallback. Malformed
            // JSON throws and is caught below.
            return JsonSerializer.Deserialize<List<RestaurantFeeDto>>(json, _cloudJsonOptions)
                   ?? new List<RestaurantFeeDto>();
        }
        catch (Exception ex)
        {
            // Only the message is logged here, because a cloud failure is an expected path rather
            // than an error for the caller.
            DebugHelper.Print($"ExtraFeesController cloud fetch failed ({ex.Message}); falling back to JasmineLocal.");
            return null;
        }
    }

    /// <summary>
    /// Local fallback: SELECT from this device's JasmineLocal database.
    /// </summary>
    private static async Task<List<RestaurantFeeDto>> QueryLocalRestaurantFeesAsync(
        long customerId, long restaurantId, bool activeOnly)
    {
        var list = new List<RestaurantFeeDto>();

        // Only the POS connection string is used here, so the local fallback always reads this
        // device's database whatever IDs are passed in.
        using var connection = new SqlConnection(AppConfig.POSConnString);
        await connection.OpenAsync();

        // The parameter value zero or below acts as a wildcard for both ID filters, and
        // @ActiveOnly = 0 disables the isActive filter. Fee_ID ends the sort so that rows tying on
        // display order and name still come back in a stable order.
        const string sql = @"
                SELECT
                    Fee_ID, Customer_ID, Restaurant_ID,
                    Fee_Name_PL, Fee_Name_SL, Remarks,
                    Calculation_Method, Amount, Percentage,
                    Price_Includes_VAT,
                    Unique_Per_Order, Apply_On_Order_Types, Apply_On_Outlets, Auto_Apply,
                    Tax_Category, Tax_Rate_Source, Tax_Percentage,
                    Tax_Exemption_Reason_Code, Tax_Exemption_Reason,
                    Account_ID, isActive, Display_Order,
                    Changed_By, Changed_Date
                FROM dbo.RestaurantFees
                WHERE (@Customer_ID <= 0 OR Customer_ID = @Customer_ID)
                  AND (@Restaurant_ID <= 0 OR Restaurant_ID = @Restaurant_ID)
                  AND (@ActiveOnly = 0 OR isActive = 1)
                ORDER BY Display_Order, Fee_Name_PL, Fee_ID;";

        using var command = new SqlCommand(sql, connection);
        // The parameters are typed BigInt and Bit explicitly, so SQL Server compares them without
        // inferring a type from the .NET value.
        command.Parameters.Add("@Customer_ID", System.Data.SqlDbType.BigInt).Value = customerId;
        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
        command.Parameters.Add("@ActiveOnly", System.Data.SqlDbType.Bit).Value = activeOnly;

        using var reader = await command.ExecuteReaderAsync();
        // Each ordinal is looked up by name once, before the loop, so the row reads below are
        // positional. A column missing from the SELECT makes GetOrdinal throw before any row is
        // read.
        int ordFeeId = reader.GetOrdinal("Fee_ID");
        int ordCustomerId = reader.GetOrdinal("Customer_ID");
        int ordRestaurantId = reader.GetOrdinal("Restaurant_ID");
        int ordNamePl = reader.GetOrdinal("Fee_Name_PL");
        int ordNameSl = reader.GetOrdinal("Fee_Name_SL");
        int ordRemarks = reader.GetOrdinal("Remarks");
        int ordCalcMethod = reader.GetOrdinal("Calculation_Method");
        int ordAmount = reader.GetOrdinal("Amount");
        int ordPercentage = reader.GetOrdinal("Percentage");
        int ordPriceIncludesVat = reader.GetOrdinal("Price_Includes_VAT");
        int ordUniquePerOrder = reader.GetOrdinal("Unique_Per_Order");
        int ordApplyOnOrderTypes = reader.GetOrdinal("Apply_On_Order_Types");
        int ordApplyOnOutlets = reader.GetOrdinal("Apply_On_Outlets");
        int ordAutoApply = reader.GetOrdinal("Auto_Apply");
        int ordTaxCategory = reader.GetOrdinal("Tax_Category");
        int ordTaxRateSource = reader.GetOrdinal("Tax_Rate_Source");
        int ordTaxPercentage = reader.GetOrdinal("Tax_Percentage");
        int ordTaxExemptionCode = reader.GetOrdinal("Tax_Exemption_Reason_Code");
        int ordTaxExemptionReason = reader.GetOrdinal("Tax_Exemption_Reason");
        int ordAccountId = reader.GetOrdinal("Account_ID");
        int ordIsActive = reader.GetOrdinal("isActive");
        int ordDisplayOrder = reader.GetOrdinal("Display_Order");
        int ordChangedBy = reader.GetOrdinal("Changed_By");
        int ordChangedDate = reader.GetOrdinal("Changed_Date");

        // Columns read without an IsDBNull check, such as Fee_Name_SL, Tax_Category or Changed_By,
        // must never be NULL. A NULL in any of them makes the getter throw, and the whole request
        // fails with a 500.
        while (await reader.ReadAsync())
        {
            list.Add(new RestaurantFeeDto
            {
                Fee_ID = reader.GetInt64(ordFeeId),
                Customer_ID = reader.GetInt64(ordCustomerId),
                Restaurant_ID = reader.GetInt64(ordRestaurantId),
                Fee_Name_PL = reader.GetString(ordNamePl),
                Fee_Name_SL = reader.GetString(ordNameSl),
                Remarks = reader.IsDBNull(ordRemarks) ? null : reader.GetString(ordRemarks),
                Calculation_Method = reader.GetString(ordCalcMethod),
                Amount = reader.GetDecimal(ordAmount),
                Percentage = reader.GetDecimal(ordPercentage),
                Price_Includes_VAT = reader.GetBoolean(ordPriceIncludesVat),
                Unique_Per_Order = reader.GetBoolean(ordUniquePerOrder),
                Apply_On_Order_Types = reader.IsDBNull(ordApplyOnOrderTypes) ? null : reader.GetString(ordApplyOnOrderTypes),
                Apply_On_Outlets = reader.IsDBNull(ordApplyOnOutlets) ? null : reader.GetString(ordApplyOnOutlets),
                Auto_Apply = reader.GetBoolean(ordAutoApply),
                Tax_Category = reader.GetString(ordTaxCategory),
                Tax_Rate_Source = reader.GetString(ordTaxRateSource),
                Tax_Percentage = reader.IsDBNull(ordTaxPercentage) ? null : reader.GetDecimal(ordTaxPercentage),
                Tax_Exemption_Reason_Code = reader.IsDBNull(ordTaxExemptionCode) ? null : reader.GetString(ordTaxExemptionCode),
                Tax_Exemption_Reason = reader.IsDBNull(ordTaxExemptionReason) ? null : reader.GetString(ordTaxExemptionReason),
                Account_ID = reader.GetInt64(ordAccountId),
                isActive = reader.GetBoolean(ordIsActive),
                Display_Order = reader.GetInt32(ordDisplayOrder),
                Changed_By = reader.GetString(ordChangedBy),
                Changed_Date = reader.GetDateTime(ordChangedDate),
            });
        }

        // With no matching rows the list comes back empty, never null.
        return list;
    }

    /// <summary>
    /// Preview / recalc tax for an EXISTING order. Reads Master_ID's order header
    /// + persisted Extra_Fees_Json off OrdersMaster, runs TaxCalculatorHelper.Calculate,
    /// and WRITES BOTH the Tax_Summary_Json AND the re-rolled Tax_VAT back.
    ///
    /// Optional VAT_Percentage overrides CloudRestaurantSettingsHelper.Sales_VAT_Percentage.
    /// Optional Currency_Decimals overrides CloudRestaurantSettingsHelper.Currency_Minor_Unit.
    /// </summary>
    [HttpPost("TestRecalculateOrderTax")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ProblemDetails), 404)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> TestRecalculateOrderTax(
        [FromQuery] long Master_ID,
        [FromQuery] decimal? VAT_Percentage = null,
        [FromQuery] int? Currency_Decimals = null)
    {
        try
        {
            // An ID of zero or below is rejected before any database work, so nothing is read or
            // written.
            if (Master_ID <= 0)
                return ApiResultHelper.BadRequest(HttpContext, "Invalid Parameter", "Master_ID", "Must be > 0");

            // These start at zero, and ISNULL in the query also maps NULL columns to zero. An
            // order with no delivery charge therefore reaches the calculator with 0.
            decimal valueGrand = 0m, deliveryCharges = 0m, discount = 0m;
            decimal originalNet = 0m, originalVat = 0m;
            string? extraFeesJson = null;
            bool found = false;

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();

                // The getters below read by position 0 to 5, so the column order in this SELECT
                // must stay in step with them. Extra_Fees_Json is the only column left nullable,
                // and its null check is done in code.
                const string readSql = @"
                    SELECT TOP 1
                        ISNULL(Value_Grand, 0) AS Value_Grand,
                        ISNULL(Delivery_Charges, 0) AS Delivery_Charges,
                        ISNULL(Discount, 0) AS Discount,
                        ISNULL(Value_Net, 0) AS Value_Net,
                        ISNULL(Tax_VAT, 0) AS Tax_VAT,
                        Extra_Fees_Json
                    FROM dbo.OrdersMaster
                    WHERE Master_ID = @Master_ID;";

                using (var command = new SqlCommand(readSql, connection))
                {
                    command.Parameters.Add("@Master_ID", System.Data.SqlDbType.BigInt).Value = Master_ID;
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            found = true;
                            valueGrand = reader.GetDecimal(0);
                            deliveryCharges = reader.GetDecimal(1);
                            discount = reader.GetDecimal(2);
                            originalNet = reader.GetDecimal(3);
                            originalVat = reader.GetDecimal(4);
                            extraFeesJson = reader.IsDBNull(5) ? null : reader.GetString(5);
                        }
                    }
                }

                // A missing order returns 404 before any calculation or write happens.
                if (!found)
                    return NotFound(new { message = $"OrdersMaster Master_ID={Master_ID} not found." });

                // Synthesise TaxFeeInput[] from the persisted Extra_Fees_Json.
                var taxFees = new List<TaxFeeInput>();
                // A null or blank fee JSON leaves taxFees empty, so the calculation runs on the
                // header amounts alone.
                if (!string.IsNullOrWhiteSpace(extraFeesJson))
                {
                    // Malformed JSON throws here, and so does a root that is not an object,
                    // because TryGetProperty on it throws. Either case reaches the outer catch as
                    // a 500 before the UPDATE runs.
                    using var doc = JsonDocument.Parse(extraFeesJson);
                    var root = doc.RootElement;
                    // A missing fees property, or one that is not an array, is treated the same as
                    // having no fees.
                    if (root.TryGetProperty("fees", out var fees) && fees.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in fees.EnumerateArray())
                        {
                            // Array entries that are not objects, such as numbers or nulls, are
                            // skipped instead of failing the request.
                            if (el.ValueKind != JsonValueKind.Object) continue;
                            // Missing or non-numeric amounts default to 0m, and a missing
                            // taxCategory becomes an empty string. A taxCategory holding a number
                            // rather than a string makes GetString throw and fails the request.
                            taxFees.Add(new TaxFeeInput
                            {
                                TaxCategory = el.TryGetProperty("taxCategory", out var tc) ? (tc.GetString() ?? string.Empty) : string.Empty,
                                ResolvedTaxPercentage = el.TryGetProperty("resolvedTaxPercentage", out var rt) && rt.TryGetDecimal(out var rtd) ? rtd : 0m,
                                TaxExemptionReasonCode =
                                    el.TryGetProperty("taxExemptionReasonCode", out var rc) ? rc.GetString() : null,
                                TaxExemptionReason = el.TryGetProperty("taxExemptionReason", out var rs) ? rs.GetString() : null,
                                AmountExcludingVAT = el.TryGetProperty("amountExcludingVat", out var ax) && ax.TryGetDecimal(out var axd) ? axd : 0m,
                                VATAmount = el.TryGetProperty("vatAmount", out var va) && va.TryGetDecimal(out var vad) ? vad : 0m,
                                AmountIncludingVAT = el.TryGetProperty("amountIncludingVat", out var ai) && ai.TryGetDecimal(out var aid) ? aid : 0m,
                            });
                        }
                    }
                }

                // Query overrides take priority over the settings helper. For example,
                // VAT_Percentage=15 is used as is, while omitting it falls back to
                // Sales_VAT_Percentage.
                decimal outletVat = VAT_Percentage ?? CloudRestaurantSettingsHelper.Sales_VAT_Percentage;
                int currencyDecimals = Currency_Decimals ?? CloudRestaurantSettingsHelper.Currency_Minor_Unit;

                var taxContext = new OrderTaxContext
                {
                    ValueGrand = valueGrand,
                    DeliveryCharges = deliveryCharges,
                    Discount = discount,
                    OutletVATPercentage = outletVat,
                    CurrencyDecimals = currencyDecimals,
                };

                // The four values written back and the returned tax block all come from this one
                // result object.
                var taxResult = TaxCalculatorHelper.Calculate(taxContext, taxFees);

                // Writeback: Tax_Summary_Json + re-rolled Tax_VAT, Value_Net and
                // Value_Net_Without_VAT.
                const string writeSql = @"
                    UPDATE dbo.OrdersMaster
                    SET Tax_VAT = @Tax_VAT,
                        Value_Net = @Value_Net,
                        Value_Net_Without_VAT = @Value_Net_Without_VAT,
                        Tax_Summary_Json = @Tax_Summary_Json
                    WHERE Master_ID = @Master_ID;";

                using (var command = new SqlCommand(writeSql, connection))
                {
                    var pTaxVat = command.Parameters.Add("@Tax_VAT", System.Data.SqlDbType.Decimal);
                    // The explicit precision and scale declare the parameter as decimal(12,3),
                    // rather than letting it be inferred from the value.
                    pTaxVat.Precision = 12; pTaxVat.Scale = 3;
                    pTaxVat.Value = taxResult.VATTax;

                    var pValueNet = command.Parameters.Add("@Value_Net", System.Data.SqlDbType.Decimal);
                    pValueNet.Precision = 12; pValueNet.Scale = 3;
                    pValueNet.Value = taxResult.TotalNetInclusive;

                    var pValueNetNoVat = command.Parameters.Add("@Value_Net_Without_VAT", System.Data.SqlDbType.Decimal);
                    // This one is declared wider, as decimal(18,3).
                    pValueNetNoVat.Precision = 18; pValueNetNoVat.Scale = 3;
                    pValueNetNoVat.Value = taxResult.TotalVATExclusive;

                    // A size of -1 declares nvarchar(max), so a long summary is not cut to a fixed
                    // length.
                    command.Parameters.Add("@Tax_Summary_Json", System.Data.SqlDbType.NVarChar, -1).Value = taxResult.TaxSummaryJson;
                    command.Parameters.Add("@Master_ID", System.Data.SqlDbType.BigInt).Value = Master_ID;

                    await command.ExecuteNonQueryAsync();
                }

                // Returning original and new totals side by side lets the caller compare the
                // recalculation with what was stored. The resolved VAT and decimals show whether
                // query overrides were applied.
                return Ok(new
                {
                    Master_ID = Master_ID,
                    // Echo the resolved config so the caller can see what was applied.
                    resolvedOutletVAT = outletVat,
                    resolvedCurrencyDecimals = currencyDecimals,
                    original_Value_Grand = valueGrand,
                    original_Delivery_Charges = deliveryCharges,
                    original_Discount = discount,
                    original_Value_Net = originalNet,
                    original_Tax_VAT = originalVat,
                    new_Value_Net = taxResult.TotalNetInclusive,
                    new_Value_Net_Without_VAT = taxResult.TotalVATExclusive,
                    new_Tax_VAT = taxResult.VATTax,
                    tax = taxResult,
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from parsing, calculation or either SQL statement all land here and are
            // returned as a 500.
            DebugHelper.Print($"ERROR in ExtraFeesController.TestRecalculateOrderTax: {ex}");
            return ApiResultHelper.ServerError(HttpContext, ex);
        }
    }
}
