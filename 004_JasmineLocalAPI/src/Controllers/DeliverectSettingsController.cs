/*
 * Serves HTTP endpoints that read and write the Deliverect integration data kept in SQL Server:
 * the settings row, the channel catalog, the outlet channel links and the fee mappings. Each
 * action runs inside a try/catch that logs through DebugHelper.Print and turns any exception into
 * ApiResultHelper.ServerError. UpdateSettings writes with a MERGE and then calls
 * DeliverectSettingsHelper.ReloadSettings, and EnsureSchema also reloads after provisioning. The
 * link and fee endpoints take Customer_ID, Restaurant_ID and Outlet_ID from
 * DeliverectSettingsHelper.GetSettings(false), so they act on whichever outlet that helper
 * returns. Schema provisioning, the channel sync, link discovery and token checks are handed to
 * the Deliverect helper classes.
 */
using System.ComponentModel.DataAnnotations;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.Helpers.Deliverect;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// Exposes endpoints for managing Deliverect omnichannel aggregation and webhook integration configuration.
    /// </summary>
    public class DeliverectSettingsController : BaseApiController
    {
        /// <summary>
        /// Ensures that all required Deliverect integration tables, indices, and procedural constraints exist.
        /// Automatically provisions missing tables and defaults on-demand.
        /// </summary>
        [HttpPost("ensure-schema")]
        [ProducesResponseType(typeof(DeliverectEnsureSchemaResponse), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> EnsureSchema()
        {
            // Any exception from provisioning or from the reload is caught below, so the caller
            // gets a server-error result and never an unhandled failure.
            try
            {
                // The helper builds the response object that goes back to the caller unchanged;
                // this action adds nothing to it.
                var response = await DeliverectSchemaHelper.EnsureDeliverectIntegrationSchemaAsync();
                // The reload runs only after provisioning has finished, so any settings row or
                // defaults created by the schema step are picked up by later
                // DeliverectSettingsHelper.GetSettings calls.
                DeliverectSettingsHelper.ReloadSettings();
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Logs the full exception, stack trace included, before the generic error result
                // is built.
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.EnsureSchema: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Retrieves the current Deliverect integration configuration settings for the active restaurant branch.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(DeliverectSettingsDto), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public IActionResult GetSettings()
        {
            // A query failure is not thrown here; it comes back as a status other than "OK" and
            // becomes a 404 below, while conversion errors while mapping fall through to the
            // catch.
            try
            {
                // The table can hold several rows, so the ordering picks one: enabled rows first,
                // then the most recently updated, then the most recently created. SQL Server sorts
                // NULL as the lowest value, so a row that has never been updated sorts after
                // updated rows with the same isEnabled.
                var (status, _, dt) = DatabaseHelper.ExecuteQuery(@"
                    SELECT TOP 1
                        Customer_ID,
                        Restaurant_ID,
                        Outlet_ID,
                        isEnabled,
                        Client_ID,
                        Client_Secret,
                        Account_ID,
                        Location_ID,
                        Jasmine_Location_ID,
                        useProductionAPI,
                        PublicWebhookLocalUrl,
                        EnableHmacValidation,
                        WebhookSecret,
                        Auto_Accept,
                        Auto_Print,
                        Heartbeat_Interval_Sec,
                        Default_Prep_Minutes,
                        Created_DateTime,
                        Updated_DateTime,
                        Updated_By
                    FROM dbo.DeliverectSettings
                    ORDER BY isEnabled DESC, Updated_DateTime DESC, Created_DateTime DESC;");

                // A failed query, a null table and an empty table all give the same 404, which
                // points the caller to ensure-schema.
                if (status != "OK" || dt == null || dt.Rows.Count == 0)
                {
                    return ApiResultHelper.NotFound(HttpContext, "No Deliverect configuration found. Run ensure-schema to initialize.");
                }

                // Only the first row is read, because the ORDER BY above has already chosen which
                // configuration counts as current.
                var row = dt.Rows[0];
                // NULL columns get fallbacks here: IDs become 0, flags become false, required
                // strings become empty, Heartbeat_Interval_Sec becomes 60, Default_Prep_Minutes
                // becomes 15 and a missing Created_DateTime becomes the current UTC time.
                // Jasmine_Location_ID also checks that the column exists, so a table without that
                // column still maps cleanly. PublicWebhookLocalUrl, WebhookSecret and Updated_By
                // pass through ToString and Trim, so a NULL comes out as an empty string.
                var settings = new DeliverectSettingsDto
                {
                    Customer_ID = row["Customer_ID"] != DBNull.Value ? Convert.ToInt64(row["Customer_ID"]) : 0L,
                    Restaurant_ID = row["Restaurant_ID"] != DBNull.Value ? Convert.ToInt64(row["Restaurant_ID"]) : 0L,
                    Outlet_ID = row["Outlet_ID"] != DBNull.Value ? Convert.ToInt64(row["Outlet_ID"]) : 0L,
                    IsEnabled = row["isEnabled"] != DBNull.Value && Convert.ToBoolean(row["isEnabled"]),
                    Client_ID = row["Client_ID"]?.ToString()?.Trim() ?? string.Empty,
                    Client_Secret = row["Client_Secret"]?.ToString()?.Trim() ?? string.Empty,
                    Account_ID = row["Account_ID"]?.ToString()?.Trim() ?? string.Empty,
                    Location_ID = row["Location_ID"]?.ToString()?.Trim() ?? string.Empty,
                    Jasmine_Location_ID = row.Table.Columns.Contains("Jasmine_Location_ID") && row["Jasmine_Location_ID"] != DBNull.Value
                        ? (row["Jasmine_Location_ID"].ToString()?.Trim() ?? string.Empty)
                        : string.Empty,
                    UseProductionAPI = row["useProductionAPI"] != DBNull.Value && Convert.ToBoolean(row["useProductionAPI"]),
                    PublicWebhookLocalUrl = row["PublicWebhookLocalUrl"]?.ToString()?.Trim(),
                    EnableHmacValidation = row["EnableHmacValidation"] != DBNull.Value && Convert.ToBoolean(row["EnableHmacValidation"]),
                    WebhookSecret = row["WebhookSecret"]?.ToString()?.Trim(),
                    Auto_Accept = row["Auto_Accept"] != DBNull.Value && Convert.ToBoolean(row["Auto_Accept"]),
                    Auto_Print = row["Auto_Print"] != DBNull.Value && Convert.ToBoolean(row["Auto_Print"]),
                    Heartbeat_Interval_Sec = row["Heartbeat_Interval_Sec"] != DBNull.Value ? Convert.ToInt32(row["Heartbeat_Interval_Sec"]) : 60,
                    Default_Prep_Minutes = row["Default_Prep_Minutes"] != DBNull.Value ? Convert.ToInt32(row["Default_Prep_Minutes"]) : 15,
                    Created_DateTime = row["Created_DateTime"] != DBNull.Value ? Convert.ToDateTime(row["Created_DateTime"]) : DateTime.UtcNow,
                    Updated_DateTime = row["Updated_DateTime"] != DBNull.Value ? Convert.ToDateTime(row["Updated_DateTime"]) : null,
                    Updated_By = row["Updated_By"]?.ToString()?.Trim()
                };

                // The DTO is returned whole, Client_Secret and WebhookSecret included, and
                // UpdateSettings returns this same shape by calling this method.
                return Ok(settings);
            }
            catch (Exception ex)
            {
                // Conversion errors end up here, for example a non-numeric value in an ID column
                // that Convert.ToInt64 cannot parse.
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.GetSettings: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Updates or inserts (upserts) the Deliverect integration configuration for the restaurant outlet branch.
        /// </summary>
        [HttpPut]
        [ProducesResponseType(typeof(DeliverectSettingsDto), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public IActionResult UpdateSettings([FromBody, Required] DeliverectSettingsUpdateRequest request)
        {
            // Validation comes first, so a rejected request touches no table and causes no cache
            // reload.
            try
            {
                // 1. Validation checks
                if (request.Heartbeat_Interval_Sec != null && request.Heartbeat_Interval_Sec < 5)
                {
                    // Null means "leave the stored value", so only an explicit value below 5 is
                    // rejected: 4 fails, 5 passes and null skips the check.
                    return ApiResultHelper.BadRequest(HttpContext, "Heartbeat Interval must be at least 5 seconds.");
                }

                // Same pattern as the heartbeat check: an explicit 0 or a negative value is
                // rejected, and null keeps the stored value through the MERGE.
                if (request.Default_Prep_Minutes != null && request.Default_Prep_Minutes < 1)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Default Preparation Time must be at least 1 minute.");
                }

                // The secret check runs only when this request turns HMAC on and leaves the secret
                // empty. The MERGE keeps the stored secret when the parameter is NULL, so a secret
                // that is already saved still satisfies the rule.
                if (request.EnableHmacValidation == true && string.IsNullOrWhiteSpace(request.WebhookSecret))
                {
                    // The current secret comes from the settings helper rather than from a fresh
                    // query, so it reflects whatever that helper held when this request arrived.
                    var current = DeliverectSettingsHelper.GetSettings(false);
                    if (string.IsNullOrWhiteSpace(current.WebhookSecret))
                    {
                        // Both the request and the stored settings lack a secret, so turning on
                        // validation would leave nothing to validate signatures against.
                        return ApiResultHelper.BadRequest(HttpContext, "Webhook Secret is required when HMAC signature validation is enabled.");
                    }
                }

                // 2. Resolve target customer/restaurant/outlet IDs from existing DeliverectSettings, falling back to POSGeneralSettings
                long customerId = 0;
                // All three IDs start at 0 so the fallback below can tell "not found" from a real
                // ID.
                long restaurantId = 0;
                long outletId = 0;

                {
                    // This uses the same ORDER BY as GetSettings, so the MERGE targets the row
                    // that GET reports as current and does not create a second row beside it.
                    var (existingStatus, _, dt) = DatabaseHelper.ExecuteQuery("SELECT TOP 1 Customer_ID, Restaurant_ID, Outlet_ID FROM dbo.DeliverectSettings ORDER BY isEnabled DESC, Updated_DateTime DESC, Created_DateTime DESC;");
                    // Any failure or empty result here drops to the POSGeneralSettings lookup
                    // instead of aborting the update.
                    if (existingStatus == "OK" && dt != null && dt.Rows.Count > 0)
                    {
                        // These conversions assume non-NULL IDs; a NULL makes Convert.ToInt64
                        // throw, and the catch below returns a server error.
                        customerId = Convert.ToInt64(dt.Rows[0]["Customer_ID"]);
                        restaurantId = Convert.ToInt64(dt.Rows[0]["Restaurant_ID"]);
                        outletId = Convert.ToInt64(dt.Rows[0]["Outlet_ID"]);
                    }
                    else
                    {
                        // The first save on a fresh installation has no settings row yet, so the
                        // outlet identity is taken from the POS general settings.
                        var (posStatus, _, posDt) = DatabaseHelper.ExecuteQuery("SELECT TOP 1 Customer_ID, Restaurant_ID, Outlet_ID FROM dbo.POSGeneralSettings;");
                        // If this lookup also fails or is empty, the IDs stay 0 and the fixed
                        // fallbacks just below apply.
                        if (posStatus == "OK" && posDt != null && posDt.Rows.Count > 0)
                        {
                            // These conversions follow the same NULL rule as the
                            // DeliverectSettings branch above.
                            customerId = Convert.ToInt64(posDt.Rows[0]["Customer_ID"]);
                            restaurantId = Convert.ToInt64(posDt.Rows[0]["Restaurant_ID"]);
                            outletId = Convert.ToInt64(posDt.Rows[0]["Outlet_ID"]);
                        }
                    }
                }

                // Hard fallback to defaults
                if (customerId <= 0) customerId = 148;
                // Each ID is replaced on its own, so a lookup that returned only some positive IDs
                // keeps them and fills in only the missing ones.
                if (restaurantId <= 0) restaurantId = 201;
                if (outletId <= 0) outletId = 391;

                // Updated_By is written on every save, matched or inserted, so a blank value
                // becomes the fixed label "OmniChannel App"; otherwise the value is trimmed.
                var updatedBy = !string.IsNullOrWhiteSpace(request.Updated_By) ? request.Updated_By.Trim() : "OmniChannel App";

                // 3. Prepare SQL parameters mapping exactly to Deliverect columns
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", customerId),
                    new SqlParameter("@Restaurant_ID", restaurantId),
                    new SqlParameter("@Outlet_ID", outletId),
                    new SqlParameter("@isEnabled", request.IsEnabled ?? (object)DBNull.Value),
                    new SqlParameter("@Client_ID", (object?)request.Client_ID?.Trim() ?? DBNull.Value),
                    new SqlParameter("@Client_Secret", (object?)request.Client_Secret?.Trim() ?? DBNull.Value),
                    new SqlParameter("@Account_ID", (object?)request.Account_ID?.Trim() ?? DBNull.Value),
                    new SqlParameter("@Location_ID", (object?)request.Location_ID?.Trim() ?? DBNull.Value),
                    new SqlParameter("@Jasmine_Location_ID", (object?)request.Jasmine_Location_ID?.Trim() ?? DBNull.Value),
                    new SqlParameter("@useProductionAPI", request.UseProductionAPI ?? (object)DBNull.Value),
                    new SqlParameter("@PublicWebhookLocalUrl", (object?)request.PublicWebhookLocalUrl?.Trim() ?? DBNull.Value),
                    new SqlParameter("@EnableHmacValidation", request.EnableHmacValidation ?? (object)DBNull.Value),
                    new SqlParameter("@WebhookSecret", (object?)request.WebhookSecret?.Trim() ?? DBNull.Value),
                    new SqlParameter("@Auto_Accept", request.Auto_Accept ?? (object)DBNull.Value),
                    new SqlParameter("@Auto_Print", request.Auto_Print ?? (object)DBNull.Value),
                    new SqlParameter("@Heartbeat_Interval_Sec", request.Heartbeat_Interval_Sec ?? (object)DBNull.Value),
                    new SqlParameter("@Default_Prep_Minutes", request.Default_Prep_Minutes ?? (object)DBNull.Value),
                    new SqlParameter("@Updated_By", updatedBy)
                };

                // 4. Execute MERGE statement to force-upsert the tenant record configuration
                var (status, err, _) = DatabaseHelper.ExecuteNonQuery(@"
                    MERGE INTO dbo.DeliverectSettings AS target
                    USING (VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID)) AS source (Customer_ID, Restaurant_ID, Outlet_ID)
                    ON  target.Customer_ID   = source.Customer_ID
                    AND target.Restaurant_ID = source.Restaurant_ID
                    AND target.Outlet_ID     = source.Outlet_ID
                    WHEN MATCHED THEN
                        UPDATE SET
                            isEnabled              = COALESCE(@isEnabled, target.isEnabled),
                            Client_ID              = COALESCE(@Client_ID, target.Client_ID),
                            Client_Secret          = COALESCE(@Client_Secret, target.Client_Secret),
                            Account_ID             = COALESCE(@Account_ID, target.Account_ID),
                            Location_ID            = COALESCE(@Location_ID, target.Location_ID),
                            Jasmine_Location_ID    = COALESCE(@Jasmine_Location_ID, target.Jasmine_Location_ID),
                            useProductionAPI       = COALESCE(@useProductionAPI, target.useProductionAPI),
                            PublicWebhookLocalUrl  = COALESCE(@PublicWebhookLocalUrl, target.PublicWebhookLocalUrl),
                            EnableHmacValidation   = COALESCE(@EnableHmacValidation, target.EnableHmacValidation),
                            WebhookSecret          = COALESCE(@WebhookSecret, target.WebhookSecret),
                            Auto_Accept            = COALESCE(@Auto_Accept, target.Auto_Accept),
                            Auto_Print             = COALESCE(@Auto_Print, target.Auto_Print),
                            Heartbeat_Interval_Sec = COALESCE(@Heartbeat_Interval_Sec, target.Heartbeat_Interval_Sec),
                            Default_Prep_Minutes   = COALESCE(@Default_Prep_Minutes, target.Default_Prep_Minutes),
                            Updated_DateTime       = GETDATE(),
                            Updated_By             = @Updated_By
                    WHEN NOT MATCHED THEN
                        INSERT 
                        (
                            Customer_ID, Restaurant_ID, Outlet_ID,
                            isEnabled, Client_ID, Client_Secret, Account_ID, Location_ID, Jasmine_Location_ID,
                            useProductionAPI, PublicWebhookLocalUrl, EnableHmacValidation, WebhookSecret,
                            Auto_Accept, Auto_Print, Heartbeat_Interval_Sec, Default_Prep_Minutes,
                            Created_DateTime, Updated_DateTime, Updated_By
                        )
                        VALUES
                        (
                            source.Customer_ID, source.Restaurant_ID, source.Outlet_ID,
                            ISNULL(@isEnabled, 1),
                            ISNULL(@Client_ID, N''),
                            ISNULL(@Client_Secret, N''),
                            ISNULL(@Account_ID, N''),
                            ISNULL(@Location_ID, N''),
                            ISNULL(@Jasmine_Location_ID, CONCAT(CAST(source.Customer_ID AS NVARCHAR(30)), N'-', CAST(source.Restaurant_ID AS NVARCHAR(30)), N'-', CAST(source.Outlet_ID AS NVARCHAR(30)))),
                            ISNULL(@useProductionAPI, 0),
                            @PublicWebhookLocalUrl,
                            ISNULL(@EnableHmacValidation, 0),
                            @WebhookSecret,
                            ISNULL(@Auto_Accept, 1),
                            ISNULL(@Auto_Print, 1),
                            ISNULL(@Heartbeat_Interval_Sec, 60),
                            ISNULL(@Default_Prep_Minutes, 15),
                            GETDATE(), GETDATE(), @Updated_By
                        );",
                    parameters);

                // ExecuteNonQuery reports failure through its status string, so a failed MERGE is
                // turned into a server error here with the database message added.
                if (status != "OK")
                {
                    // Returning here skips the cache reload, so the cached settings stay as they
                    // were before the failed write.
                    return ApiResultHelper.ServerError(HttpContext, new Exception("Failed to save Deliverect settings: " + err));
                }

                // Reload cache
                DeliverectSettingsHelper.ReloadSettings();

                // The log records who made the change, using the same resolved updatedBy value
                // that was stored in the row.
                DebugHelper.Print("DeliverectSettingsController: Settings updated and cache reloaded by {0}", updatedBy);

                // The row is read again through GetSettings so the response shows the merged
                // values, including untouched columns and insert defaults, in the same shape as
                // the GET endpoint.
                return GetSettings();
            }
            catch (Exception ex)
            {
                // Errors from validation lookups, ID conversion or the MERGE call are all reported
                // through this one handler.
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.UpdateSettings: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Retrieves the full catalog of public/official Deliverect external sales channels.
        /// </summary>
        [HttpGet("channels")]
        [ProducesResponseType(typeof(List<DeliverectChannelDto>), 200)]
        public IActionResult GetChannels()
        {
            // Rows are returned in Channel_Name order, and a NULL Channel_ID or Updated_At would
            // make the conversions below throw into the catch.
            try
            {
                var (status, err, dt) = DatabaseHelper.ExecuteQuery(@"
                    SELECT Channel_ID, Channel_Name, Updated_At 
                    FROM dbo.DeliverectChannels 
                    ORDER BY Channel_Name ASC;");
                // Unlike the other list endpoints, a failed read here is reported as a server
                // error instead of an empty list.
                if (status != "OK")
                {
                    return ApiResultHelper.ServerError(HttpContext, new Exception("Failed to read Deliverect channels: " + err));
                }

                // An empty table gives an empty list with status 200.
                var results = new List<DeliverectChannelDto>();
                // The status was already checked above, so in practice this guards only against a
                // null table.
                if (status == "OK" && dt != null)
                {
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // Channel_Name falls back to an empty string when ToString gives null; the
                        // other two columns are converted directly.
                        results.Add(new DeliverectChannelDto
                        {
                            Channel_ID = Convert.ToInt64(row["Channel_ID"]),
                            Channel_Name = row["Channel_Name"]?.ToString() ?? string.Empty,
                            Updated_At = Convert.ToDateTime(row["Updated_At"])
                        });
                    }
                }

                // The list keeps the order from the query's ORDER BY.
                return Ok(results);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.GetChannels: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Triggers a full synchronization of the official public Deliverect channel catalog.
        /// </summary>
        [HttpPost("sync-channels")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> SyncChannels()
        {
            // The sync is awaited within the request, so the response comes only after the helper
            // has finished its upserts.
            try
            {
                // The returned count is whatever the helper reports as upserted, and it is placed
                // in both the message and the upserted field.
                var count = await DeliverectSchemaHelper.UpsertDeliverectChannelsAsync();
                // An anonymous object is returned, so the response shape is set here rather than
                // by a DTO class.
                return Ok(new
                {
                    success = true,
                    message = $"Successfully synced and upserted {count} channels from Deliverect.",
                    upserted = count
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.SyncChannels: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Retrieves the channel configurations for the currently active tenant outlet.
        /// </summary>
        [HttpGet("outlet-channel-links")]
        [ProducesResponseType(typeof(List<DeliverectOutletChannelLinkDto>), 200)]
        public IActionResult GetOutletChannelLinks()
        {
            // Every row comes from the view vw_DeliverectOutletChannelsLinks, filtered to the
            // outlet that the settings helper currently names.
            try
            {
                // The outlet identity comes from the settings helper and not from the request, so
                // a caller cannot read another outlet's links.
                var settings = DeliverectSettingsHelper.GetSettings(false);
                // These three parameters are the whole filter, so any change to the IDs the helper
                // returns changes which links are listed.
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Outlet_ID", settings.Outlet_ID)
                };

                // Rows are ordered by Company_Name; the view supplies the company, account and fee
                // columns together with the link fields.
                var (status, _, dt) = DatabaseHelper.ExecuteQuery(@"
                    SELECT 
                        Customer_ID,
                        Restaurant_ID,
                        Outlet_ID,
                        Link_ID,
                        Company_ID,
                        Company_Name,
                        Company_Is_Active,
                        Receivables_Account,
                        Expenses_Account,
                        Per_Order_Percentage,
                        Per_Order_Fixed,
                        Per_Order_Minimum,
                        Channel_ID,
                        Deliverect_Channel_Name,
                        Channel_Link_ID,
                        Channel_Link_Name,
                        Link_Is_Active,
                        Created_DateTime,
                        Updated_DateTime
                    FROM dbo.vw_DeliverectOutletChannelsLinks
                    WHERE Customer_ID = @Customer_ID 
                      AND Restaurant_ID = @Restaurant_ID 
                      AND Outlet_ID = @Outlet_ID
                    ORDER BY Company_Name ASC;", parameters);

                // A failed query or an empty view result both give an empty list with status 200.
                var results = new List<DeliverectOutletChannelLinkDto>();
                if (status == "OK" && dt != null)
                {
                    // Every column except Updated_DateTime is converted without a NULL check, so a
                    // NULL in any of them throws and the catch returns a server error.
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // Per-order fees are read as decimal so amounts and percentages keep their
                        // exact stored values.
                        results.Add(new DeliverectOutletChannelLinkDto
                        {
                            Customer_ID = Convert.ToInt64(row["Customer_ID"]),
                            Restaurant_ID = Convert.ToInt64(row["Restaurant_ID"]),
                            Outlet_ID = Convert.ToInt64(row["Outlet_ID"]),
                            Link_ID = Convert.ToInt64(row["Link_ID"]),
                            Company_ID = Convert.ToInt64(row["Company_ID"]),
                            Company_Name = row["Company_Name"]?.ToString() ?? string.Empty,
                            Company_Is_Active = Convert.ToBoolean(row["Company_Is_Active"]),
                            Receivables_Account = Convert.ToInt64(row["Receivables_Account"]),
                            Expenses_Account = Convert.ToInt64(row["Expenses_Account"]),
                            Per_Order_Percentage = Convert.ToDecimal(row["Per_Order_Percentage"]),
                            Per_Order_Fixed = Convert.ToDecimal(row["Per_Order_Fixed"]),
                            Per_Order_Minimum = Convert.ToDecimal(row["Per_Order_Minimum"]),
                            Channel_ID = Convert.ToInt64(row["Channel_ID"]),
                            Deliverect_Channel_Name = row["Deliverect_Channel_Name"]?.ToString() ?? string.Empty,
                            Channel_Link_ID = row["Channel_Link_ID"]?.ToString() ?? string.Empty,
                            Channel_Link_Name = row["Channel_Link_Name"]?.ToString() ?? string.Empty,
                            Link_Is_Active = Convert.ToBoolean(row["Link_Is_Active"]),
                            Created_DateTime = Convert.ToDateTime(row["Created_DateTime"]),
                            Updated_DateTime = row["Updated_DateTime"] != DBNull.Value ? Convert.ToDateTime(row["Updated_DateTime"]) : null
                        });
                    }
                }

                // The list keeps the Company_Name order from the query.
                return Ok(results);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.GetOutletChannelLinks: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Triggers an instant live Deliverect API Discovery to find and automatically link all official channels
        /// registered for active Deliverect restaurants.
        /// </summary>
        [HttpPost("discover-channel-links")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> DiscoverChannelLinks()
        {
            // Discovery is awaited in full, so this call lasts as long as the helper's work takes.
            try
            {
                // The helper decides which links to create and returns how many it upserted; this
                // action only reports that number.
                var upserted = await DeliverectSchemaHelper.AutoSeedOutletChannelLinksAsync();
                // The property name upserted is taken from the local variable, so the response
                // field is called upserted.
                return Ok(new
                {
                    success = true,
                    message = $"Discovered and verified {upserted} channel link(s) for this outlet.",
                    upserted
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.DiscoverChannelLinks: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Upserts a live outlet channel configuration entry mapping a restaurant entity to an external link ID.
        /// </summary>
        [HttpPost("outlet-channel-links")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        public IActionResult UpsertOutletChannelLink([FromBody, Required] DeliverectOutletChannelLinkUpsertRequest request)
        {
            // Validation happens before the settings lookup, so bad input never reaches the
            // database.
            try
            {
                // Zero and negative IDs are both rejected; only positive values pass.
                if (request.Company_ID <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Valid Company_ID is required.");
                }
                // Channel_ID must be positive, like Company_ID above.
                if (request.Channel_ID <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Valid Channel_ID is required.");
                }
                // Channel_Link_ID is part of the MERGE match key, so a blank value is refused
                // rather than stored.
                if (string.IsNullOrWhiteSpace(request.Channel_Link_ID))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Channel_Link_ID is required.");
                }

                // The outlet scope comes from the current settings, so links are always written
                // for the outlet the helper names.
                var settings = DeliverectSettingsHelper.GetSettings(false);
                // Channel_Link_ID and Channel_Link_Name are trimmed, so values that differ only in
                // surrounding spaces match the same row.
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Outlet_ID", settings.Outlet_ID),
                    new SqlParameter("@Company_ID", request.Company_ID),
                    new SqlParameter("@Channel_ID", request.Channel_ID),
                    new SqlParameter("@Channel_Link_ID", request.Channel_Link_ID.Trim()),
                    new SqlParameter("@Channel_Link_Name", request.Channel_Link_Name.Trim()),
                    new SqlParameter("@Is_Active", request.Is_Active)
                };

                // The match key is outlet plus Company_ID plus Channel_Link_ID and does not
                // include Channel_ID. Posting the same link ID for the same company with a
                // different Channel_ID updates that row's channel, name and active flag instead of
                // adding a row. Updated_DateTime is set only on update and Created_DateTime only
                // on insert.
                var (status, err, _) = DatabaseHelper.ExecuteNonQuery(@"
                    MERGE INTO dbo.DeliverectOutletChannelsLinksIDs AS target
                    USING (VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Company_ID, @Channel_ID, @Channel_Link_ID, @Channel_Link_Name, @Is_Active))
                        AS source (Customer_ID, Restaurant_ID, Outlet_ID, Company_ID, Channel_ID, Channel_Link_ID, Channel_Link_Name, Is_Active)
                    ON  target.Customer_ID     = source.Customer_ID
                    AND target.Restaurant_ID   = source.Restaurant_ID
                    AND target.Outlet_ID       = source.Outlet_ID
                    AND target.Company_ID      = source.Company_ID
                    AND target.Channel_Link_ID = source.Channel_Link_ID
                    WHEN MATCHED THEN
                        UPDATE SET
                            Channel_ID        = source.Channel_ID,
                            Channel_Link_Name = source.Channel_Link_Name,
                            Is_Active         = source.Is_Active,
                            Updated_DateTime  = GETDATE()
                    WHEN NOT MATCHED THEN
                        INSERT (Customer_ID, Restaurant_ID, Outlet_ID, Company_ID, Channel_ID, Channel_Link_ID, Channel_Link_Name, Is_Active, Created_DateTime)
                        VALUES (source.Customer_ID, source.Restaurant_ID, source.Outlet_ID, source.Company_ID, source.Channel_ID, source.Channel_Link_ID, source.Channel_Link_Name, source.Is_Active, GETDATE());",
                    parameters);

                // A failed MERGE comes back as a status, not an exception, so it is turned into a
                // server error here with the database message.
                if (status != "OK")
                {
                    return ApiResultHelper.ServerError(HttpContext, new Exception("Failed to upsert channel link: " + err));
                }

                // The response confirms the save but does not return the saved row.
                return Ok(new { success = true, message = "Channel link mapping saved successfully." });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.UpsertOutletChannelLink: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Deletes a live outlet channel configuration entry.
        /// </summary>
        [HttpDelete("outlet-channel-links/{channelLinkId}")]
        [ProducesResponseType(200)]
        public IActionResult DeleteOutletChannelLink(string channelLinkId)
        {
            // The route value is checked here because it reaches the action as a plain string.
            try
            {
                // A route made only of whitespace is rejected before any database call.
                if (string.IsNullOrWhiteSpace(channelLinkId))
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Channel Link ID is required.");
                }

                // The delete is limited to the current outlet, so the same link ID under another
                // outlet is left alone.
                var settings = DeliverectSettingsHelper.GetSettings(false);
                // The link ID is trimmed to match the trimmed values that UpsertOutletChannelLink
                // stores.
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Outlet_ID", settings.Outlet_ID),
                    new SqlParameter("@Channel_Link_ID", channelLinkId.Trim())
                };

                // Company_ID is not part of this filter, so every row for this outlet with that
                // link ID is removed, whichever company owns it.
                var (status, err, rows) = DatabaseHelper.ExecuteNonQuery(@"
                    DELETE FROM dbo.DeliverectOutletChannelsLinksIDs
                    WHERE Customer_ID = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Outlet_ID = @Outlet_ID
                      AND Channel_Link_ID = @Channel_Link_ID;",
                    parameters);

                // This returns status 200 in every case: success follows the database status, and
                // the message gives the affected row count or the error text. A link ID that
                // matches nothing still reports success with 0 rows.
                return Ok(new { success = status == "OK", message = status == "OK" ? $"Channel link deleted ({rows} row(s) affected)." : err });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.DeleteOutletChannelLink: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Retrieves fees mapping configurations for the active outlet.
        /// </summary>
        [HttpGet("fees-mapping")]
        [ProducesResponseType(typeof(List<DeliverectFeeMappingDto>), 200)]
        public IActionResult GetFeesMapping()
        {
            // The outlet scope again comes from the settings helper rather than from the request.
            try
            {
                // Only mappings for the helper's current outlet are listed.
                var settings = DeliverectSettingsHelper.GetSettings(false);
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Outlet_ID", settings.Outlet_ID)
                };

                // The LEFT JOIN keeps a mapping even when its Fee_ID has no matching
                // RestaurantFees row; the fee names then come back as NULL. The join matches on
                // customer and restaurant only, because the fee table is not split by outlet.
                var (status, _, dt) = DatabaseHelper.ExecuteQuery(@"
                    SELECT
                        m.Customer_ID,
                        m.Restaurant_ID,
                        m.Outlet_ID,
                        m.Deliverect_Fee_Key,
                        m.Fee_ID,
                        rf.Fee_Name_PL,
                        rf.Fee_Name_SL,
                        m.isActive,
                        m.Changed_By,
                        m.Changed_Date
                    FROM dbo.DeliverectFeesMapping m
                    LEFT JOIN dbo.RestaurantFees rf
                        ON  rf.Customer_ID   = m.Customer_ID
                        AND rf.Restaurant_ID = m.Restaurant_ID
                        AND rf.Fee_ID        = m.Fee_ID
                    WHERE m.Customer_ID   = @Customer_ID
                      AND m.Restaurant_ID = @Restaurant_ID
                      AND m.Outlet_ID     = @Outlet_ID
                    ORDER BY m.Deliverect_Fee_Key ASC;",
                    parameters);

                // A failed query gives an empty list with status 200, as in the other
                // outlet-scoped list endpoints.
                var results = new List<DeliverectFeeMappingDto>();
                if (status == "OK" && dt != null)
                {
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // Fee_Name_PL and Fee_Name_SL stay null when the join found no fee, while
                        // isActive, Fee_ID and Changed_Date are converted without a NULL check.
                        results.Add(new DeliverectFeeMappingDto
                        {
                            Customer_ID = Convert.ToInt64(row["Customer_ID"]),
                            Restaurant_ID = Convert.ToInt64(row["Restaurant_ID"]),
                            Outlet_ID = Convert.ToInt64(row["Outlet_ID"]),
                            Deliverect_Fee_Key = row["Deliverect_Fee_Key"]?.ToString() ?? string.Empty,
                            Fee_ID = Convert.ToInt64(row["Fee_ID"]),
                            Fee_Name_PL = row["Fee_Name_PL"] != DBNull.Value ? row["Fee_Name_PL"]?.ToString() : null,
                            Fee_Name_SL = row["Fee_Name_SL"] != DBNull.Value ? row["Fee_Name_SL"]?.ToString() : null,
                            isActive = Convert.ToBoolean(row["isActive"]),
                            Changed_By = row["Changed_By"]?.ToString() ?? string.Empty,
                            Changed_Date = Convert.ToDateTime(row["Changed_Date"])
                        });
                    }
                }

                // Results keep the Deliverect_Fee_Key order from the query.
                return Ok(results);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.GetFeesMapping: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Upserts a Deliverect fee mapping configuration for the active outlet.
        /// </summary>
        [HttpPost("fees-mapping")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        public IActionResult UpsertFeeMapping([FromBody, Required] DeliverectFeeMappingUpsertRequest request)
        {
            // The fee key is checked first, then the fee ID, then whether the fee exists, and only
            // after that is the mapping written.
            try
            {
                // A null key becomes an empty string so the next check can reject it, and
                // surrounding spaces are removed before the length is measured: "  delivery  " is
                // stored as "delivery".
                var key = (request.Deliverect_Fee_Key ?? string.Empty).Trim();
                // The length limit applies after trimming, so a 102-character value with one space
                // at each end passes as 100 characters.
                if (string.IsNullOrWhiteSpace(key) || key.Length > 100)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Deliverect_Fee_Key is required (max 100 characters).");
                }
                // Zero and negative fee IDs are rejected before any lookup.
                if (request.Fee_ID <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, "Valid Fee_ID is required.");
                }

                // The same settings snapshot scopes both the existence check and the write below.
                var settings = DeliverectSettingsHelper.GetSettings(false);

                // The existence check uses customer and restaurant but not outlet, matching how
                // RestaurantFees is joined in GetFeesMapping.
                var checkParams = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Fee_ID", request.Fee_ID)
                };
                // COUNT(1) returns a single row, so the check below reads the first cell of the
                // first row.
                var (feeStatus, _, feeDt) = DatabaseHelper.ExecuteQuery(@"
                    SELECT COUNT(1)
                    FROM dbo.RestaurantFees
                    WHERE Customer_ID   = @Customer_ID
                      AND Restaurant_ID = @Restaurant_ID
                      AND Fee_ID        = @Fee_ID;",
                    checkParams);

                // A failed query, a missing table or row, or a zero count all lead to the same 400
                // reply, so the mapping is written only when the fee is confirmed to exist.
                if (feeStatus != "OK" || feeDt == null || feeDt.Rows.Count == 0 || Convert.ToInt32(feeDt.Rows[0][0]) <= 0)
                {
                    return ApiResultHelper.BadRequest(HttpContext, $"Fee_ID {request.Fee_ID} was not found in RestaurantFees for the active restaurant.");
                }

                // A blank Changed_By becomes the fixed label "LocalAPI"; otherwise the value is
                // trimmed.
                var changedBy = string.IsNullOrWhiteSpace(request.Changed_By) ? "LocalAPI" : request.Changed_By.Trim();
                // Values longer than 255 characters are cut instead of rejected: a 300-character
                // name keeps its first 255 characters.
                if (changedBy.Length > 255)
                {
                    changedBy = changedBy.Substring(0, 255);
                }

                // These are the values written by the MERGE; the key is the trimmed value, not the
                // raw request field.
                var upParams = new SqlParameter[]
                {
                    new SqlParameter("@Customer_ID", settings.Customer_ID),
                    new SqlParameter("@Restaurant_ID", settings.Restaurant_ID),
                    new SqlParameter("@Outlet_ID", settings.Outlet_ID),
                    new SqlParameter("@Deliverect_Fee_Key", key),
                    new SqlParameter("@Fee_ID", request.Fee_ID),
                    new SqlParameter("@isActive", request.isActive),
                    new SqlParameter("@Changed_By", changedBy)
                };

                // The match key is outlet plus Deliverect_Fee_Key, so posting an existing key
                // points it at the new Fee_ID and active flag instead of adding a second row.
                // Changed_Date is set to the current time on both update and insert.
                var (status, err, _) = DatabaseHelper.ExecuteNonQuery(@"
                    MERGE INTO dbo.DeliverectFeesMapping AS target
                    USING (VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Deliverect_Fee_Key, @Fee_ID, @isActive, @Changed_By))
                        AS source (Customer_ID, Restaurant_ID, Outlet_ID, Deliverect_Fee_Key, Fee_ID, isActive, Changed_By)
                    ON  target.Customer_ID        = source.Customer_ID
                    AND target.Restaurant_ID      = source.Restaurant_ID
                    AND target.Outlet_ID          = source.Outlet_ID
                    AND target.Deliverect_Fee_Key = source.Deliverect_Fee_Key
                    WHEN MATCHED THEN
                        UPDATE SET
                            Fee_ID       = source.Fee_ID,
                            isActive     = source.isActive,
                            Changed_By   = source.Changed_By,
                            Changed_Date = GETDATE()
                    WHEN NOT MATCHED THEN
                        INSERT (Customer_ID, Restaurant_ID, Outlet_ID, Deliverect_Fee_Key, Fee_ID, isActive, Changed_By, Changed_Date)
                        VALUES (source.Customer_ID, source.Restaurant_ID, source.Outlet_ID, source.Deliverect_Fee_Key, source.Fee_ID, source.isActive, source.Changed_By, GETDATE());",
                    upParams);

                // A status other than "OK" from the MERGE is reported as a server error together
                // with the database message.
                if (status != "OK")
                {
                    return ApiResultHelper.ServerError(HttpContext, new Exception("Failed to upsert Deliverect fee mapping: " + err));
                }

                // The reply confirms the save but does not return the stored mapping.
                return Ok(new { success = true, message = "Deliverect fee mapping saved successfully." });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.UpsertFeeMapping: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Performs a live request to verify Deliverect OmniChannel API authentication and container credentials.
        /// </summary>
        [HttpPost("test-connection")]
        [ProducesResponseType(typeof(DeliverectTestConnectionResponse), 200)]
        public async Task<IActionResult> TestConnection()
        {
            // The check depends entirely on what the auth helper reports; this action does not
            // call Deliverect on its own.
            try
            {
                // Getting a valid access token is the test itself, so success here means the
                // stored credentials produced a token.
                var authResult = await DeliverectAuthHelper.GetValidAccessTokenAsync();
                // Failed authentication still gives status 200 with Success false and the helper's
                // Desc as the message; only an exception leads to a server error. Environment is
                // "Production" when the helper reports UseProductionApi and "Staging" otherwise.
                return Ok(new DeliverectTestConnectionResponse
                {
                    Success = authResult.Code == "Success",
                    Environment = authResult.UseProductionApi ? "Production" : "Staging",
                    Account_ID = authResult.AccountId,
                    Message = authResult.Code == "Success" ? "Connection verified and access token acquired successfully." : authResult.Desc
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown while getting the token are logged here, separate from the
                // non-success codes returned in the body.
                DebugHelper.Print("CRITICAL ERROR in DeliverectSettings.TestConnection: {0}", ex);
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }
    }
}
