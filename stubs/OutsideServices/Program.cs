// Stand-in for the outside web services the LocalAPI calls: the Deliverect API (under /deliverect)
// and the vendor cloud (REST routes and the outlet hub under /api/v1). State lives in memory,
// seeded from seed.json beside the program; /standin/... routes read back what was received.
// Start: dotnet run --project stubs/OutsideServices/OutsideServicesStandIn.csproj -- --port 5080
using System.Text.Json.Nodes;
using OutsideServicesStandIn;

int port = 5080;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
}

var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton(new DeliverectState(seed["deliverect"]!.AsObject()));
builder.Services.AddSingleton(new CloudState(seed["cloud"]!.AsObject()));
builder.Services.AddSignalR();
// Answers keep the property names the callers read (access_token, Customer_ID, _items ...).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();
DeliverectApi.Map(app);
VendorCloud.Map(app);
OutletHub.Map(app);
app.Run();
