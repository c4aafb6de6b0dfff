// API-key middleware: enforces the coarse-grained "who can reach this local API"
// gate before any DB-aware global middleware runs.
//
// Requests fall into one of four buckets:
//   1. Public / health / UI - swagger, status pings, favicons - pass through.
//   2. Cloud-session xfer  - X-License-Code + X-Device-Token headers on the
//      cloud services hub - let through without an API key check.
//   3. Deliverect endpoints - inbound Deliverect callbacks guarded by the
//      HMAC middleware - pass through.
//   4. Everything else - require X-Api-Key header (or ?api_key=...
//      query string) and validate it through IApiKeyValidationService.
//      Comparison is ordinal inside the service.
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Text.Json;
using JasmineLocalAPI.Helpers.Deliverect;
using JasmineLocalAPI.Helpers;

namespace JasmineLocalAPI.Middleware
{
    public class ApiKeyMiddleware
    {
        private readonly RequestDelegate _next;
        public const string API_KEY_HEADER_NAME = "X-Api-Key";

        public ApiKeyMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, IApiKeyValidationService validationService)
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var normalizedPath = path.TrimEnd('/');
            if (string.IsNullOrEmpty(normalizedPath)) normalizedPath = "/";

            // 1. Allow Swagger, Health Check, and Discovery routes to pass through unconditionally
            if (normalizedPath.StartsWith("/swagger", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/status", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/GeneralUtilities/GetApiStatus", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/index.html", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // 1b. Allow CORS preflight through unconditionally. Browsers don't attach
            // the X-Api-Key header on OPTIONS requests, and the CORS middleware is in
            // the pipeline but runs AFTER this middleware processes the request - if
            // we returned 401 here for a bad/missing key, the response would lack the
            // CORS headers and the browser would surface the rejection as a misleading
            // "blocked by CORS policy" error. Preflight has no side effects (no body,
            // no writes), so it's safe to wave through.
            if (context.Request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // 2. Allow requests authenticated with Cloud Portal Session Headers (X-License-Code AND X-Device-Token) to pass cloud operations
            if (normalizedPath.StartsWith("/api/v1/JRMSCloudServicesHub", StringComparison.OrdinalIgnoreCase))
            {
                bool hasXLicense = context.Request.Headers.ContainsKey("X-License-Code") || context.Request.Headers.ContainsKey("License_Code");
                bool hasDevice = context.Request.Headers.ContainsKey("X-Device-Token") || context.Request.Headers.ContainsKey("Device_Token");
                if (hasXLicense && hasDevice)
                {
                    await _next(context);
                    return;
                }
            }

            // 3. Deliverect endpoints are guarded by the HMAC middleware, so they bypass the API key check
            if (normalizedPath.Equals("/api/v1/DeliverectOrders/webhook", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/pos/register", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectMenu/syncProducts", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/syncFloors", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/syncTables", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/webhook/operations", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/webhook/store-status", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectCommunications/operations/recent", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/DeliverectSettings/ensure-schema", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/deliverect/products", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/deliverect/syncproducts", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/api/v1/TableBills/deliverect/bills", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Equals("/syncProducts", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // 4. Protect all other incoming requests: Require X-Api-Key header
            string? apiKey = null;
            if (context.Request.Headers.TryGetValue(API_KEY_HEADER_NAME, out var apiKeyHeaderValue))
            {
                apiKey = apiKeyHeaderValue.FirstOrDefault();
            }
            else if (context.Request.Query.TryGetValue("api_key", out var apiKeyQueryValue))
            {
                apiKey = apiKeyQueryValue.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync("API Key was not provided.");
                return;
            }

            var validationResult = validationService.Validate(apiKey);
            if (!validationResult.IsValid)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync(validationResult.FailureReason ?? "Unauthorized client.");
                return;
            }

            context.Items["ApiKeyClientName"] = validationResult.Name;
            context.Items["ApiKeyRole"]       = validationResult.Role;

            await _next(context);
        }
    }
}
