// Inbound-from-Deliverect HMAC guard.
//
// Deliverect signs the request body with the webhook secret. We validate that
// signature here before the request reaches any controller so unsigned or
// mis-signed traffic is rejected with 401 and a JSON error. Every decision is
// logged with body diagnostics (and, in staging, a SHA-256 fingerprint of the
// configured key so a key mismatch is immediately visible).
//
// Failure modes:
//   401 missing signature header
//   401 malformed signature header (not valid hex)
//   401 signature mismatch
//
// We only run validation on the protected path list so the rest of the API
// remains accessible for ordinary local-device flows.
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JasmineLocalAPI.Middleware
{
    /// <summary>
    /// Checks the body signature only on Deliverect paths. All other requests pass through
    /// untouched.
    /// </summary>
    public class DeliverectHmacMiddleware
    {
        private readonly RequestDelegate _next;

        // Endpoints that accept inbound Deliverect traffic and therefore
        // need the HMAC guard. Everything else bypasses this middleware.
        private static readonly string[] DeliverectProtectedPaths = new[]
        {
            "/api/v1/DeliverectOrders/webhook",
            "/api/v1/DeliverectCommunications/pos/register",
            "/api/v1/DeliverectMenu/syncProducts",
            "/api/v1/DeliverectCommunications/syncFloors",
            "/api/v1/DeliverectCommunications/syncTables",

            // V2 Native Webhook Bridges
            "/api/v1/DeliverectCommunications/webhook/operations",
            "/api/v1/DeliverectCommunications/webhook/store-status",

            // V1 Legacy Namespaces (consolidated)
            "/api/v1/deliverect/products",
            "/api/v1/deliverect/syncproducts",
            "/api/v1/TableBills/deliverect/bills",
            "/api/v1/TableBills/deliverect/billPayments",
            "/syncProducts"
        };

        public DeliverectHmacMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var normalizedPath = path.TrimEnd('/');
            if (string.IsNullOrEmpty(normalizedPath)) normalizedPath = "/";

            // Exact matches against the list, plus two prefixes. StartsWith works on the raw
            // string, so "/api/v1/DeliverectCommunications/webhooks" also counts as protected.
            bool isProtected = DeliverectProtectedPaths.Any(p => normalizedPath.Equals(p, StringComparison.OrdinalIgnoreCase)) ||
                               normalizedPath.StartsWith("/api/v1/DeliverectCommunications/webhook", StringComparison.OrdinalIgnoreCase) ||
                               normalizedPath.StartsWith("/api/v1/TableBills/deliverect/billPayments", StringComparison.OrdinalIgnoreCase);

            if (!isProtected)
            {
                await _next(context);
                return;
            }

            // Respect local Deliverect Settings Toggle for HMAC validation native integration
            var dSettings = Helpers.Deliverect.DeliverectSettingsHelper.Current;
            // The settings are read once per request. The same snapshot supplies the toggle, the
            // secret and the staging flag below.
            if (!dSettings.EnableHmacValidation)
            {
                Helpers.DebugHelper.Print($"DeliverectHmacMiddleware: BYPASSED {context.Request.Method} {normalizedPath} - EnableHmacValidation is false.");
                await _next(context);
                return;
            }

            // Outlet settings secret first, app configuration as fallback.
            var (webhookSecret, fromOutlet) = Helpers.AppConfig.GetDeliverectWebhookSecret(dSettings);
            if (string.IsNullOrWhiteSpace(webhookSecret))
            {
                Helpers.DebugHelper.Print($"DeliverectHmacMiddleware: SKIPPED {context.Request.Method} {normalizedPath} - Validation is enabled but no Webhook Secret was loaded from outlet settings or app configuration.");
                await _next(context);
                return;
            }

            // The secret's UTF-8 bytes are used both as the fingerprint input and as the HMAC key
            // for the expected value logged on mismatch. The string is not hex-decoded.
            var secretBytes = System.Text.Encoding.UTF8.GetBytes(webhookSecret);
            var sourceTag = fromOutlet ? "outlet settings" : "app configuration fallback";
            string keyDiagnostic = $" Webhook Secret loaded from {sourceTag}.";
            if (!dSettings.UseProductionAPI)
            {
                // Log a short fingerprint of the configured secret in staging so a
                // mismatch against Deliverect's portal is easy to spot in the POS
                // log stream. The fingerprint is the first 6 bytes of the SHA-256
                // of the raw secret - this only proves "the same key" without
                // exposing the key itself.
                var secretHash = System.Security.Cryptography.SHA256.HashData(secretBytes);
                // 6 bytes give 12 hex characters.
                keyDiagnostic += $" Staging key fingerprint (SHA-256): {Convert.ToHexString(secretHash.AsSpan(0, 6))}.";
            }

            // Pick the first signature header present, in the validator's candidate order.
            var (sigHeaderName, rawSigHeader) = ExtractSignatureHeader(context.Request.Headers);

            // Read the entire request body into the buffered stream without consuming it
            context.Request.EnableBuffering();
            // EnableBuffering makes the body re-readable so the controller can still bind it after
            // this read.
            byte[] bodyBytes;
            using (var ms = new System.IO.MemoryStream())
            {
                await context.Request.Body.CopyToAsync(ms);
                bodyBytes = ms.ToArray();
            }
            // The stream must be rewound, or the controller would read an empty body.
            context.Request.Body.Position = 0;

            // Diagnostic identifiers - logged on every protected request so a
            // mismatch can be lined up against Deliverect's portal-side log
            // (size + body hash uniquely pin which document we received).
            var bodySha256Short = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(bodyBytes).AsSpan(0, 6));
            string debugInbound =
                $" Header={sigHeaderName ?? "<none>"}, BodyBytes={bodyBytes.Length}, BodySha256[0..6]={bodySha256Short}, ContentType={context.Request.ContentType ?? "<none>"}.";

            // Validates against the value of whichever header ExtractSignatureHeader picked.
            var result = Jasmine.Deliverect.Core.Services.DeliverectHmacValidator.Validate(bodyBytes, rawSigHeader, webhookSecret);

            if (!result.IsValid)
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json";
                // The status and content type are set before the first write, because they cannot
                // change once the body has started.
                switch (result.FailureReason)
                {
                    case Jasmine.Deliverect.Core.Services.DeliverectHmacFailureReason.MissingSignatureHeader:
                        // Only header names are logged, not their values.
                        var present = string.Join(", ", context.Request.Headers.Keys);
                        Helpers.DebugHelper.Print(
                            $"DeliverectHmacMiddleware: REJECTED {context.Request.Method} {normalizedPath} - " +
                            $"Missing HMAC signature header.{debugInbound}{keyDiagnostic} " +
                            $"PresentHeaders=[{present}]");
                        await context.Response.WriteAsync("{\"error\":\"Missing HMAC signature header. Expected x-server-authorization-hmac-sha256.\"}");
                        break;

                    case Jasmine.Deliverect.Core.Services.DeliverectHmacFailureReason.MalformedSignatureHeader:
                        Helpers.DebugHelper.Print(
                            $"DeliverectHmacMiddleware: REJECTED {context.Request.Method} {normalizedPath} - " +
                            $"Malformed hex signature header (len={rawSigHeader?.Length ?? 0}).{debugInbound}{keyDiagnostic}");
                        await context.Response.WriteAsync("{\"error\":\"Malformed HMAC signature header. Expected valid hex-encoded SHA256.\"}");
                        break;

                    case Jasmine.Deliverect.Core.Services.DeliverectHmacFailureReason.SignatureMismatch:
                    default:
                        // Received values shorter than 12 characters are logged whole, and a
                        // missing value as "<null>". ToHexString emits uppercase, so a lowercase
                        // received signature can differ from Expected only in case.
                        var rx = rawSigHeader?.Length >= 12 ? rawSigHeader.Substring(0, 12) : (rawSigHeader ?? "<null>");
                        var expectedHmac = System.Security.Cryptography.HMACSHA256.HashData(secretBytes, bodyBytes);
                        var expected = Convert.ToHexString(expectedHmac.AsSpan(0, 6));
                        Helpers.DebugHelper.Print($"DeliverectHmacMiddleware: REJECTED {context.Request.Method} {normalizedPath} - Signature mismatch (Rx[0..12]={rx}, Expected[0..12]={expected}).{debugInbound}{keyDiagnostic}");
                        await context.Response.WriteAsync("{\"error\":\"Invalid HMAC signature.\"}");
                        break;
                }
                return;
            }

            Helpers.DebugHelper.Print($"DeliverectHmacMiddleware: PASSED {context.Request.Method} {normalizedPath} - Valid HMAC signature.{debugInbound}{keyDiagnostic}");
            await _next(context);
        }

        /// <summary>
        /// Surfaces the first non-empty signature header from the candidates
        /// in <see cref="Jasmine.Deliverect.Core.Services.DeliverectHmacValidator.SignatureHeaderCandidates"/>
        /// so the diagnostic log stays in sync with the validator itself.
        /// </summary>
        /// <returns>(name, value) when a candidate is present; (null, null) otherwise.</returns>
        private static (string? name, string? raw) ExtractSignatureHeader(IHeaderDictionary headers)
        {
            // Candidates are tried in the validator's order. A whitespace-only value is skipped
            // and the next candidate is tried.
            foreach (var candidate in Jasmine.Deliverect.Core.Services.DeliverectHmacValidator.SignatureHeaderCandidates)
            {
                if (headers.TryGetValue(candidate, out var v))
                {
                    var raw = v.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(raw)) return (candidate, raw);
                }
            }
            return (null, null);
        }
    }
}
