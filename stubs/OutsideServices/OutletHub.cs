// Stand-in for the vendor cloud's outlet hub (SignalR) at /api/v1/hubs/outlet, which
// OutletHubClientService connects to with the header X-Api-Key. An unknown key is refused with 401
// and a suspended one with 403 (at negotiate and at connect). A run asks every connected outlet
// for a pulse with POST /standin/hub/request-pulse; the hub then calls the client method
// "RequestPulse" (no arguments).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace OutsideServicesStandIn;

public sealed class OutletHub : Hub
{
    private readonly CloudState _state;

    public OutletHub(CloudState state) => _state = state;

    public override Task OnConnectedAsync()
    {
        var key = _state.ApiKeys[Context.GetHttpContext()!.Request.Headers["X-Api-Key"].ToString()];
        lock (_state.Gate)
        {
            _state.HubConnections[Context.ConnectionId] = new JsonObject
            {
                ["Connection_ID"] = Context.ConnectionId,
                ["Customer_ID"] = key.CustomerId,
                ["Restaurant_ID"] = key.RestaurantId,
                ["Outlet_ID"] = key.OutletId,
                ["Connected_At_Utc"] = DateTime.UtcNow,
            };
        }
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (_state.Gate) _state.HubConnections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public static void Map(WebApplication app)
    {
        const string path = "/api/v1/hubs/outlet";
        app.Use(async (http, next) =>
        {
            if (http.Request.Path.StartsWithSegments(path))
            {
                var refusal = http.RequestServices.GetRequiredService<CloudState>().Refusal(http.Request.Headers["X-Api-Key"].ToString());
                if (refusal != null)
                {
                    await refusal.ExecuteAsync(http);
                    return;
                }
            }
            await next(http);
        });
        app.MapHub<OutletHub>(path);

        app.MapPost("/standin/hub/request-pulse", async (IHubContext<OutletHub> hub, CloudState state) =>
        {
            int asked;
            lock (state.Gate) asked = state.HubConnections.Count;
            await hub.Clients.All.SendAsync("RequestPulse");
            return Results.Json(new { asked });
        });
        app.MapGet("/standin/hub/connections", (CloudState state) =>
        {
            lock (state.Gate) return Results.Json(new JsonArray(state.HubConnections.Values.Select(c => (JsonNode)c.DeepClone()).ToArray()));
        });
    }
}
