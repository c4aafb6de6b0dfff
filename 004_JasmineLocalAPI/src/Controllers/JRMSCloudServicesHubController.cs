/*
 * Exposes local HTTP endpoints that each check or fill in their parameters, build a relative path
 * on the cloud service, and pass it to one shared forwarding routine. A catch-all route passes any
 * path, query and body through unchanged. Customer and restaurant IDs come from the request when
 * positive and from AppConfig otherwise, and a request is refused before any network call when no
 * usable ID remains. The forwarding routine reads license, device and service credentials from
 * headers or query parameters, adds the configured API key, sends the request, and returns the
 * cloud's status, bytes and content type as the response. A separate diagnostics endpoint calls a
 * cloud status URL directly and reports the outcome as JSON.
 */
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// Proxy Controller for Jasmine RMS Cloud Services (ERP/CRM/Licensing/Messaging REST suite).
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Dynamic Proxying &amp; Multi-Client Security:</b><br />
    /// Clients connect using their licensing context by sending custom headers in their REST requests:
    /// <code>
    /// Header: X-License-Code: {Developer_Table_License_Code}
    /// Header: X-Device-Token: {Developer_License_Device_Token}
    /// </code>
    /// The proxy reads these values (also accepted as License_Code / Device_Token headers or query parameters) and forwards them with the request to the cloud endpoint.
    /// If they are omitted, the configured CloudServices:ApiKey is used instead; without it the request is rejected.
    /// </para>
    /// </remarks>
    public class JRMSCloudServicesHubController : BaseApiController
    {
        /// <summary>
        /// Each call asks the factory for a new HttpClient instead of keeping one on the
        /// controller, so the connectivity check's short timeout stays on its own client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// These names are used both to read credentials from the incoming request and to write
        /// them onto the outgoing cloud request, so a client's X-License-Code reaches the cloud
        /// under the same header name.
        /// </summary>
        public const string HEADER_LICENSE_CODE = "X-License-Code";
        public const string HEADER_DEVICE_TOKEN = "X-Device-Token";
        /// <summary>
        /// Unlike the other two, a missing service ID is not an error: the forwarding routine falls
        /// back to a fixed hub name.
        /// </summary>
        public const string HEADER_SERVICE_ID = "X-Service-ID";

        public JRMSCloudServicesHubController(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Retrieves all available Restaurant Settings mapped to client ID (Customer_ID) and Restaurant ID (Restaurant_ID).
        /// </summary>
        [HttpGet("GetRestaurantSettings")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetRestaurantSettings(
            [FromQuery] long? Customer_ID = null,
            [FromQuery] long? Restaurant_ID = null)
        {
            // A request value wins only when it is present and positive; null, zero or negative
            // falls back to the configured ID. For example, Customer_ID=0 with a configured 1001
            // resolves to 1001, and if the configuration is also 0 the check below rejects the
            // call.
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            // This check runs before any cloud call, so a missing ID costs no network round trip
            // and the credential check in the forwarding routine never runs.
            if (custId <= 0 || restId <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Customer_ID and Restaurant_ID must be configured or provided.");
            }

            // Both IDs are longs, so they need no URL escaping when placed in the query string.
            var forwardPath = $"OnPremisesSync/GetRestaurantSettings?Customer_ID={custId}&Restaurant_ID={restId}";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves all Delivery/Take-away companies configured for the specific restaurant.
        /// </summary>
        [HttpGet("GetDeliveryCompanies")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetDeliveryCompanies(
            [FromQuery] long? Restaurant_ID = null)
        {
            // Same positive-or-configured rule as the other endpoints, but only the restaurant ID
            // is needed here, and a Customer_ID sent by the caller is not forwarded.
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            if (restId <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Restaurant_ID must be configured or provided.");
            }

            // Only the resolved restaurant ID goes into the path; other query parameters from the
            // caller are dropped, apart from credentials that the forwarding routine reads
            // separately and sends as headers.
            var forwardPath = $"RestaurantSettings/GetDeliveryCompanies?Restaurant_ID={restId}";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves all POS/ERP users associated with a client customer and restaurant.
        /// </summary>
        [HttpGet("GetPOSUsers")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetPOSUsers(
            [FromQuery] long? Customer_ID = null,
            [FromQuery] long? Restaurant_ID = null)
        {
            // Resolved the same way as in GetRestaurantSettings: the request value when positive,
            // otherwise the configured value.
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            if (custId <= 0 || restId <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Customer_ID and Restaurant_ID must be configured or provided.");
            }

            // The cloud action name differs from the local route name (GetPOSUsersOfRestaurant
            // versus GetPOSUsers), so renaming either side means updating this path.
            var forwardPath = $"POSUsers/GetPOSUsersOfRestaurant?Customer_ID={custId}&Restaurant_ID={restId}";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves all assigned roles and permissions for a specific POS user.
        /// </summary>
        [HttpGet("GetPOSRolesOfUser")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetPOSRolesOfUser(
            [FromQuery][Required] string User_ID,
            [FromQuery] long? Customer_ID = null,
            [FromQuery] long? Restaurant_ID = null)
        {
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            // User_ID is checked here as well as by the attribute; empty or whitespace-only values
            // are refused with the same message as unresolved IDs.
            if (custId <= 0 || restId <= 0 || string.IsNullOrWhiteSpace(User_ID))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Customer_ID, Restaurant_ID, and User_ID must be configured or provided.");
            }

            // User_ID is free text, so it is escaped; for example "a b&c" becomes "a%20b%26c",
            // which keeps the ampersand from starting a new query parameter.
            var forwardPath = $"POSUsers/GetPOSRolesOfUser?Customer_ID={custId}&Restaurant_ID={restId}&User_ID={Uri.EscapeDataString(User_ID)}";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves active delivery drivers currently assigned to the specified restaurant.
        /// </summary>
        [HttpGet("GetActiveDrivers")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetActiveDrivers(
            [FromQuery] long? Customer_ID = null,
            [FromQuery] long? Restaurant_ID = null)
        {
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            if (custId <= 0 || restId <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Customer_ID and Restaurant_ID must be configured or provided.");
            }

            // The cloud controller for drivers is DeliveryAddresses, so this path cannot be
            // derived from the local route name.
            var forwardPath = $"DeliveryAddresses/GetActiveDrivers?Customer_ID={custId}&Restaurant_ID={restId}";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves registered credit customers for the specified restaurant.
        /// </summary>
        [HttpGet("GetCreditCustomers")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetCreditCustomers(
            [FromQuery] long? Restaurant_ID = null)
        {
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            if (restId <= 0)
            {
                return ApiResultHelper.BadRequest(HttpContext, "Restaurant_ID must be configured or provided.");
            }

            // The cloud call is always filtered to active customers with any balance; callers
            // cannot change these filters through this endpoint.
            var forwardPath = $"CreditCustomers/GetCreditCustomers?Restaurant_ID={restId}&Status_Filter=Active&Balance_Filter=All";
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Validates POS user login credentials against the cloud service.
        /// </summary>
        [HttpPost("ValidatePOSUserLogin")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> ValidatePOSUserLogin(
            [FromForm][Required] string User_ID,
            [FromForm][Required] string User_Password,
            [FromForm] long? Customer_ID = null,
            [FromForm] long? Restaurant_ID = null)
        {
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            // The password is checked for whitespace-only as well as missing, because it is
            // trimmed before sending and an all-space password would become empty.
            if (custId <= 0 || restId <= 0 || string.IsNullOrWhiteSpace(User_ID) || string.IsNullOrWhiteSpace(User_Password))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing or Invalid Parameter: User_ID and User_Password are required.");
            }

            // The cloud expects the secret under the key PIN, so the local User_Password field is
            // renamed here. Both user ID and password are trimmed, so leading or trailing spaces a
            // user typed are not part of the value sent.
            var formContent = new Dictionary<string, string>
            {
                { "Customer_ID", custId.ToString() },
                { "Restaurant_ID", restId.ToString() },
                { "User_ID", User_ID.Trim() },
                { "PIN", User_Password.Trim() }
            };

            // FormUrlEncodedContent sends application/x-www-form-urlencoded and encodes each key
            // and value; disposing the forwarded request message later also disposes this content.
            var postContent = new FormUrlEncodedContent(formContent);
            return await ForwardToCloudAsync(HttpMethod.Post, "POSUsers/ValidatePOSUserPIN", postContent);
        }

        /// <summary>
        /// Changes the custom access password for an existing active POS user account.
        /// </summary>
        [HttpPost("ChangePOSUserPassword")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> ChangePOSUserPassword(
            [FromForm][Required] string User_ID,
            [FromForm][Required] string New_Password,
            [FromForm] long? Customer_ID = null,
            [FromForm] long? Restaurant_ID = null)
        {
            var custId = Customer_ID.HasValue && Customer_ID.Value > 0 ? Customer_ID.Value : AppConfig.Customer_ID;
            var restId = Restaurant_ID.HasValue && Restaurant_ID.Value > 0 ? Restaurant_ID.Value : AppConfig.Restaurant_ID;

            // Same rules as the login endpoint: both IDs must resolve to positive values, and the
            // user ID and new password must contain non-space characters.
            if (custId <= 0 || restId <= 0 || string.IsNullOrWhiteSpace(User_ID) || string.IsNullOrWhiteSpace(New_Password))
            {
                return ApiResultHelper.BadRequest(HttpContext, "Missing or Invalid Parameter: User_ID and New_Password are required.");
            }

            // Unlike the login call, the new password keeps its own field name; it is trimmed, so
            // a password with leading or trailing spaces is sent without them.
            var formContent = new Dictionary<string, string>
            {
                { "Customer_ID", custId.ToString() },
                { "Restaurant_ID", restId.ToString() },
                { "User_ID", User_ID.Trim() },
                { "New_Password", New_Password.Trim() }
            };

            var postContent = new FormUrlEncodedContent(formContent);
            return await ForwardToCloudAsync(HttpMethod.Post, "POSUsers/ChangePosUserPassword", postContent);
        }

        /// <summary>
        /// Checks whether a software update is available for the specified App_ID.
        /// </summary>
        [HttpGet("CheckApplicationVersion")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> CheckApplicationVersion(
            [FromQuery][Required] string App_ID,
            [FromQuery][Required] string Local_Version)
        {
            // Both values are required; the version comparison happens in the cloud, and its
            // answer is returned unchanged.
            if (string.IsNullOrWhiteSpace(App_ID) || string.IsNullOrWhiteSpace(Local_Version))
            {
                return ApiResultHelper.BadRequest(HttpContext, "App_ID and Local_Version parameters are required.");
            }

            // Each value is escaped on its own before joining, so a version such as 1.2.0+beta has
            // its plus sent as %2B and is not read as a space.
            var forwardPath = "Licencing/CheckApplicationVersion?App_ID=" + Uri.EscapeDataString(App_ID) +
                              "&Local_Version=" + Uri.EscapeDataString(Local_Version);
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Retrieves the download URL for a specific application.
        /// </summary>
        [HttpGet("GetApplicationDownloadURL")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetApplicationDownloadURL([FromQuery][Required] string App_ID)
        {
            if (string.IsNullOrWhiteSpace(App_ID))
            {
                return ApiResultHelper.BadRequest(HttpContext, "App_ID parameter is required.");
            }

            // Only App_ID is sent; the cloud response, including whatever URL it returns, is
            // relayed as is.
            var forwardPath = "Licencing/GetApplicationDownloadURL?App_ID=" + Uri.EscapeDataString(App_ID);
            return await ForwardToCloudAsync(HttpMethod.Get, forwardPath);
        }

        /// <summary>
        /// Direct passthrough proxy. 
        /// Forwards an incoming HTTP request (GET/POST/PUT/DELETE/PATCH) directly to the same path on the Cloud ERP/CRM API.
        /// Requests forwarded via this endpoint need the headers 'X-License-Code' and 'X-Device-Token', unless a cloud API key is configured.
        /// </summary>
        /// <remarks>
        /// <b>URL Pattern:</b><br />
        /// <code>GET /api/v1.0/JRMSCloudServicesHub/Forward/{path}?{queryString}</code><br /><br />
        /// <b>Example URL:</b><br />
        /// <code>GET http://localhost:5007/api/v1.0/JRMSCloudServicesHub/Forward/RestaurantSettings/GetRestaurantSettings?Customer_ID=1001&amp;Restaurant_ID=1</code><br/>
        /// proxies down to:<br/>
        /// <code>https://api.cloud.example/JasmineLocalHubServices/RestaurantSettings/GetRestaurantSettings?Customer_ID=1001&amp;Restaurant_ID=1</code>
        /// </remarks>
        [HttpGet("Forward/{*targetPath}")]
        [HttpPost("Forward/{*targetPath}")]
        [HttpPut("Forward/{*targetPath}")]
        [HttpDelete("Forward/{*targetPath}")]
        [HttpPatch("Forward/{*targetPath}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> ForwardRequest()
        {
            // Read from the route, not bound as a parameter: binding would read a form body into
            // Request.Form and leave nothing to forward.
            string? targetPath = RouteData.Values["targetPath"] as string;
            // A leading slash on the catch-all route value is trimmed, and QueryString.Value is
            // either empty or begins with '?', so appending it rebuilds the path and query. For
            // example, Forward/RestaurantSettings/GetRestaurantSettings?Customer_ID=1001 yields
            // RestaurantSettings/GetRestaurantSettings?Customer_ID=1001, and any License_Code
            // query values go along too.
            string cleanTarget = (targetPath ?? "").TrimStart('/') + Request.QueryString.Value;

            // Copy request body directly if it is a POST, PUT, or PATCH
            HttpContent? content = null;
            // GET and DELETE requests are forwarded with no content even if the caller sent a
            // body.
            if (HttpMethods.IsPost(Request.Method) || HttpMethods.IsPut(Request.Method) || HttpMethods.IsPatch(Request.Method))
            {
                // The bytes and the whole content type (a multipart boundary, a charset) go on as
                // they came, so forms and binary bodies reach the cloud intact.
                using var body = new MemoryStream();
                // The whole body is buffered in memory before forwarding rather than streamed.
                await Request.Body.CopyToAsync(body);
                // A body without a Content-Type is labelled JSON on the way out.
                string mediaType = Request.ContentType ?? "application/json";
                content = new ByteArrayContent(body.ToArray());
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
            }

            // new HttpMethod keeps the caller's verb, so the five routes share this one forwarding
            // call.
            return await ForwardToCloudAsync(new HttpMethod(Request.Method), cleanTarget, content);
        }

        /// <summary>
        /// Checks connectivity and response status of the remote JasmineCloudServicesAPI.
        /// This endpoint is intentionally allowed passthrough without authentication for diagnostics.
        /// </summary>
        [HttpGet("TestCloudConnectivity")]
        [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> TestCloudConnectivity()
        {
            try
            {
                // The trailing slash is trimmed so the status path joins with exactly one slash.
                var healthUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/GeneralUtilities/GetApiStatus";
                var client = _httpClientFactory.CreateClient();
                // The five-second limit applies only to this client instance, so an unreachable
                // cloud fails fast here without shortening normal forwarding.
                client.Timeout = TimeSpan.FromSeconds(5);

                var response = await client.GetAsync(healthUrl);
                string bodyContent = await response.Content.ReadAsStringAsync();

                // The action answers 200 whenever the cloud replies at all, even with an error
                // status; the cloud's code and body are reported inside the JSON instead.
                return Ok(new
                {
                    url = healthUrl,
                    statusCode = (int)response.StatusCode,
                    isSuccess = response.IsSuccessStatusCode,
                    responseBody = bodyContent
                });
            }
            catch (Exception ex)
            {
                // Only failures to get or read a response, such as a timeout or a failed name
                // lookup, reach this block and become a server error.
                DebugHelper.Print($"CRITICAL ERROR in TestCloudConnectivity: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // -----------------------------------------------------
        // Internal Forwarding Engine
        // -----------------------------------------------------

        private async Task<IActionResult> ForwardToCloudAsync(HttpMethod method, string relativePath, HttpContent? content = null)
        {
            try
            {
                // Credentials are read from the current caller on every request, so different
                // clients can use different licenses through the same hub.
                var clientHeaderLicenseCode = ExtractHeader(HEADER_LICENSE_CODE, "License_Code");
                var clientHeaderDeviceToken = ExtractHeader(HEADER_DEVICE_TOKEN, "Device_Token");
                // ExtractHeader returns null rather than a blank string, so the fixed name applies
                // whenever no service ID is supplied anywhere.
                var clientHeaderServiceId = ExtractHeader(HEADER_SERVICE_ID, "Service_ID") ?? "Jasmine-Local-Hub";

                // Client credentials are not needed when an API key is configured. If only one of
                // the two client values is present, the key still allows the call, and that one
                // value is forwarded on its own.
                if (string.IsNullOrWhiteSpace(clientHeaderLicenseCode) || string.IsNullOrWhiteSpace(clientHeaderDeviceToken))
                {
                    if (string.IsNullOrWhiteSpace(AppConfig.CloudServicesApiKey))
                    {
                        return ApiResultHelper.BadRequest(HttpContext, "Missing required cloud credentials: 'X-License-Code' and 'X-Device-Token' must be provided in headers, or CloudServices:ApiKey must be configured.");
                    }
                }

                // Trimming both sides and adding one slash joins the URL with exactly one
                // separator: a base ending in Hub/ and the path /POSUsers/X give Hub/POSUsers/X.
                string cleanPath = relativePath.TrimStart('/');
                string baseUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/";
                string fullCloudUrl = baseUrl + cleanPath;

                // Only the part before '?' is logged, so query values such as user IDs stay out of
                // this log line.
                DebugHelper.Print($"Hub executing {method} against cloud: {baseUrl + cleanPath.Split('?')[0]}");

                var client = _httpClientFactory.CreateClient();

                // Disposing the message at the end of the method also disposes any content
                // attached to it.
                using var forwardMessage = new HttpRequestMessage(method, fullCloudUrl);

                if (!string.IsNullOrWhiteSpace(clientHeaderLicenseCode))
                {
                    // TryAddWithoutValidation adds the value without header-format checks, so
                    // unusual token characters are passed as given.
                    forwardMessage.Headers.TryAddWithoutValidation(HEADER_LICENSE_CODE, clientHeaderLicenseCode);
                }

                if (!string.IsNullOrWhiteSpace(clientHeaderDeviceToken))
                {
                    forwardMessage.Headers.TryAddWithoutValidation(HEADER_DEVICE_TOKEN, clientHeaderDeviceToken);
                }

                if (!string.IsNullOrWhiteSpace(clientHeaderServiceId))
                {
                    forwardMessage.Headers.TryAddWithoutValidation(HEADER_SERVICE_ID, clientHeaderServiceId);
                }

                // When a key is configured it is sent on every call, alongside any client
                // credentials rather than in place of them.
                if (!string.IsNullOrWhiteSpace(AppConfig.CloudServicesApiKey))
                {
                    forwardMessage.Headers.TryAddWithoutValidation("X-Api-Key", AppConfig.CloudServicesApiKey);
                }

                if (content != null)
                {
                    forwardMessage.Content = content;
                }

                // ResponseHeadersRead returns once the headers arrive; the body is then read in
                // full below.
                using var cloudResponse = await client.SendAsync(forwardMessage, HttpCompletionOption.ResponseHeadersRead);

                // Forward HTTP Status code
                Response.StatusCode = (int)cloudResponse.StatusCode;

                // Copy cloud response body back raw
                byte[] responseBytes = await cloudResponse.Content.ReadAsByteArrayAsync();
                // The cloud's full content type, charset included, is kept; a response without one
                // is labelled JSON.
                string contentType = cloudResponse.Content.Headers.ContentType?.ToString() ?? "application/json";

                // Returning the bytes as a file result relays the cloud's body without parsing it,
                // so non-JSON bodies pass through as well.
                return File(responseBytes, contentType);
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and failures reading the response all end here; the
                // relative path, including its query, is logged to identify the call.
                DebugHelper.Print($"CRITICAL ERROR in ForwardToCloudAsync ({relativePath}): {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Looks in four places in a fixed order and returns the first non-blank value: the primary
        /// header, the fallback header, the query string under the primary name, then the query
        /// string under the fallback name. For example, a request with an empty X-License-Code
        /// header and License_Code=ABC in the query returns ABC.
        /// </summary>
        private string? ExtractHeader(string primaryHeader, string fallbackHeader)
        {
            // StringValues is cast to string to test for blank; several values under one name come
            // back joined with commas.
            if (Request.Headers.TryGetValue(primaryHeader, out var value) && !string.IsNullOrWhiteSpace((string?)value))
                return value.ToString();

            if (Request.Headers.TryGetValue(fallbackHeader, out var fallValue) && !string.IsNullOrWhiteSpace((string?)fallValue))
                return fallValue.ToString();

            if (Request.Query.TryGetValue(primaryHeader, out var qValue) && !string.IsNullOrWhiteSpace((string?)qValue))
                return qValue.ToString();

            if (Request.Query.TryGetValue(fallbackHeader, out var qFallValue) && !string.IsNullOrWhiteSpace((string?)qFallValue))
                return qFallValue.ToString();

            // Null here lets callers tell "not supplied" apart and apply their own default, as the
            // service ID lookup does.
            return null;
        }
    }
}
