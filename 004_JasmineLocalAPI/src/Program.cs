/*
 * Configures and starts the local web API host, which runs either as a Windows Service or
 * interactively. It registers controllers with unchanged property names in JSON, an API key
 * validator, HTTP clients, and two background services that are singletons and also hosted
 * services, so the host and the /status endpoint share the same instances. Requests pass through
 * forwarded-header handling, Swagger, static files, CORS, optional HMAC verification and the API
 * key check in that order before reaching controllers or /status. /status reports the version,
 * outlet identifiers, a timed database ping and status snapshots from both background services.
 */
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.Middleware;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.OpenApi.Models;
using System.Reflection;
using System.Text.Json;
using JasmineLocalAPI.Services;

namespace JasmineLocalAPI
{
    public class Program
    {
        private static void Main(string[] args)
        {
            // A Windows Service does not start in the folder of its executable, so the content
            // root is pinned to the application folder there. Interactive runs use the current
            // directory, so configuration and wwwroot are found relative to where the process was
            // launched.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : Directory.GetCurrentDirectory()
            });

            // Register Windows Service lifecycle support (ignored if running interactively in IIS/Console)
            builder.Host.UseWindowsService(options =>
            {
                options.ServiceName = "JasmineLocalAPI";
            });

            // Initialize configuration and debug helpers
            StaticConfig.Initialize(builder.Configuration);
            // StaticConfig is set before Build because LocalApiUpdateService reads
            // StaticConfig.Configuration statically rather than through injection.
            DebugHelper.Configure(builder.Configuration);
            // The override is copied from configuration once at startup, so later configuration
            // changes do not reach it.
            Jasmine.Deliverect.Core.Services.DeliverectApiGateway.BaseUrlOverride = builder.Configuration["Deliverect:ApiBaseUrl"];

            // Add API controllers only (no MVC views or Razor pages)
            builder.Services.AddControllers()
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.PropertyNamingPolicy = null; // Keep exact C# case (Pascal casing)
                    // Dictionary keys are likewise written exactly as stored rather than
                    // camel-cased.
                    options.JsonSerializerOptions.DictionaryKeyPolicy = null;
                });

            // Register API Key Validation Service
            builder.Services.AddSingleton<IApiKeyValidationService, ApiKeyValidationService>();

            // Register HttpClient factory
            builder.Services.AddHttpClient();

            // Register Pulse report builder, cloud hub client and update service
            builder.Services.AddSingleton<PulseReportBuilderService>();
            builder.Services.AddSingleton<OutletHubClientService>();
            // Resolving the registered singleton makes the host run the same instance that /status
            // and LocalApiUpdateService receive. AddHostedService<T> alone would create a second,
            // separate instance.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<OutletHubClientService>());
            builder.Services.AddSingleton<LocalApiUpdateService>();
            // Same pattern, so the update status shown by /status comes from the instance the host
            // is running.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalApiUpdateService>());

            // Register Deliverect notification receiver bridge
            if (builder.Configuration.GetValue<bool>("Deliverect:Enabled", true))
            {
                // This worker and the HMAC middleware below read the same setting, which counts as
                // true when the key is absent.
                builder.Services.AddHostedService<Helpers.Deliverect.DeliverectNotificationWorker>();
            }

            // Add CORS policy allowing any origin, method and header
            builder.Services.AddCors(options =>
            {
                options.AddPolicy("AllowAll", policy =>
                {
                    policy.AllowAnyOrigin()
                          .AllowAnyMethod()
                          .AllowAnyHeader();
                });
            });

            // Configure Swagger / OpenAPI with API Key Authorization scheme
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "Jasmine Local RMS API",
                    Version = "v1",
                    Description = "Modern high-performance on-premises API for KDS, WaiterPad, and Kitchen Tablets interacting with JasmineLocal database."
                });

                options.EnableAnnotations();

                // Load documentation comments from the generated local API XML document
                var xmlFilename = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFilename);
                // The XML file is present only when the build generates documentation, and the
                // check lets Swagger start without it.
                if (File.Exists(xmlPath))
                {
                    options.IncludeXmlComments(xmlPath);
                }

                // The Reference Id matches the name used in AddSecurityDefinition below, which is
                // how the requirement links to this definition.
                var securityScheme = new OpenApiSecurityScheme
                {
                    Name = "X-Api-Key",
                    Description = "Enter your authorized API Key (Header: X-Api-Key)",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "ApiKeyScheme",
                    Reference = new OpenApiReference
                    {
                        Type = ReferenceType.SecurityScheme,
                        Id = "ApiKey"
                    }
                };
                options.AddSecurityDefinition("ApiKey", securityScheme);
                // Adding the requirement globally makes the Swagger UI send the entered key with
                // every operation. An empty scope list is the usual value for API key schemes.
                options.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    { securityScheme, Array.Empty<string>() }
                });
            });

            var app = builder.Build();

            // ── Trust-proxy: parse X-Forwarded-Proto/For/Host from an upstream proxy ──
            // Without this middleware, Kestrel sees only the proxied HTTP request, so
            // Request.Scheme and the client address would not reflect the original call.
            // Clear the allowlists so any upstream is trusted.
            var fwdOptions = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor
                                 | ForwardedHeaders.XForwardedHost
                                 | ForwardedHeaders.XForwardedProto
            };
            fwdOptions.KnownIPNetworks.Clear();
            fwdOptions.KnownProxies.Clear();
            // It is added first, so every later middleware, including the key checks and /status,
            // sees the rewritten scheme, host and remote address.
            app.UseForwardedHeaders(fwdOptions);

            // Configure pipeline
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "Jasmine Local RMS API v1");
                // The UI is served under /swagger, and the JSON path above must match the route
                // that UseSwagger publishes.
                c.RoutePrefix = "swagger";
            });

            // Serve static files from wwwroot
            app.UseDefaultFiles();
            // UseDefaultFiles only rewrites a folder request to its default document, so it must
            // come before UseStaticFiles. A served file ends the request here, before CORS and the
            // key checks.
            app.UseStaticFiles();

            app.UseCors("AllowAll");

            // Deliverect HMAC verification and global API Key verification middleware
            if (builder.Configuration.GetValue<bool>("Deliverect:Enabled", true))
            {
                // It is added before ApiKeyMiddleware, so it sees each request first.
                app.UseMiddleware<DeliverectHmacMiddleware>();
            }
            // Requests answered earlier by Swagger or static files never reach this check.
            // Requests to controllers and /status pass through it.
            app.UseMiddleware<ApiKeyMiddleware>();

            app.UseAuthorization();
            app.MapControllers();

            // Service health endpoint with DB connectivity verification
            app.MapGet("/status", async (OutletHubClientService outletHubClient, LocalApiUpdateService updateService) =>
            {
                var versionAttr = typeof(Program).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
                // The informational version is preferred, then the assembly version. "1.0.0" is
                // used only when neither exists.
                var infoVer = versionAttr?.InformationalVersion ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "1.0.0";
                // This is the assembly file's last write time in local time, not a value embedded
                // at build, so copying the file can change it.
                var buildTime = File.GetLastWriteTime(typeof(Program).Assembly.Location);

                // These defaults describe a failed ping. If opening the connection or running the
                // query throws, Connected stays false, LatencyMs stays 0 and Error holds the
                // exception message.
                bool dbConnected = false;
                long dbLatencyMs = 0;
                string? dbError = null;
                try
                {
                    // The timing includes opening the connection, so the latency covers getting or
                    // logging in a connection plus one SELECT 1 round trip.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    await using var conn = new Microsoft.Data.SqlClient.SqlConnection(AppConfig.POSConnString);
                    await conn.OpenAsync();
                    await using var pingCmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT 1;", conn);
                    await pingCmd.ExecuteScalarAsync();
                    sw.Stop();
                    dbConnected = true;
                    dbLatencyMs = sw.ElapsedMilliseconds;
                }
                catch (Exception ex)
                {
                    dbError = ex.Message;
                }

                // The endpoint answers 200 even when the database is unreachable, so callers must
                // check DatabaseConnection.Connected rather than the HTTP status.
                return Results.Ok(new
                {
                    Service = "JasmineLocalAPI",
                    Mode = WindowsServiceHelpers.IsWindowsService() ? "WindowsService" : "InteractiveOrIIS",
                    Running = true,
                    Version = infoVer,
                    LastBuildTime = buildTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    MachineName = Environment.MachineName,
                    Customer_ID = AppConfig.Customer_ID,
                    Restaurant_ID = AppConfig.Restaurant_ID,
                    Outlet_ID = AppConfig.Outlet_ID,
                    DatabaseConnection = new
                    {
                        Connected = dbConnected,
                        LatencyMs = dbLatencyMs,
                        Error = dbError
                    },
                    CloudNotifications = outletHubClient.GetStatusSnapshot(),
                    Updates = updateService.GetStatusSnapshot()
                });
            });

            // Run the web API
            app.Run();
        }
    }
}
