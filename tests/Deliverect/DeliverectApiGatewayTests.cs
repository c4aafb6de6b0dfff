using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Jasmine.Deliverect.Core.DTOs;
using Jasmine.Deliverect.Core.Services;

namespace Jasmine.Tests.Deliverect;

/// <summary>
/// The gateway against a small OAuth + API server on loopback. The gateway keeps its real default
/// base address (or the one the started LocalAPI sets); the test's HttpClient sends each request to
/// the loopback port instead, so the shared static BaseUrlOverride is never touched.
/// </summary>
public sealed class DeliverectApiGatewayTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _loopback;
    private readonly HashSet<string> _validTokens = new();
    private int _tokensIssued, _apiCalls;
    private bool _refuseEveryToken;
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DeliverectCredentials Credentials = new("client-1", "secret-1", "account-1", false);

    public DeliverectApiGatewayTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _loopback = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_loopback + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string reply;
            lock (_validTokens)
            {
                if (ctx.Request.Url!.AbsolutePath == "/oauth/token")
                {
                    using var doc = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    var token = $"token-{++_tokensIssued}";
                    if (!_refuseEveryToken) _validTokens.Add(token);
                    ctx.Response.StatusCode = doc.RootElement.GetProperty("client_id").GetString() == "client-1" ? 200 : 401;
                    reply = JsonSerializer.Serialize(new { access_token = token, token_type = "Bearer", expires_in = 600 });
                }
                else
                {
                    _apiCalls++;
                    var bearer = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
                    ctx.Response.StatusCode = _validTokens.Contains(bearer) ? 200 : 401;
                    reply = JsonSerializer.Serialize(new { token = bearer });
                }
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private sealed class ToLoopback(string loopback) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The LocalAPI tests start the program, which sets the base URL (with a path) for the process.
            var basePath = new Uri(DeliverectApiGateway.GetBaseUrl(false)).AbsolutePath.TrimEnd('/');
            var path = request.RequestUri!.PathAndQuery;
            request.RequestUri = new Uri(loopback + (path.StartsWith(basePath + "/") ? path[basePath.Length..] : path));
            return base.SendAsync(request, ct);
        }
    }

    private DeliverectApiGateway NewGateway() => new(new HttpClient(new ToLoopback(_loopback)), () => _now, null);

    private static Task<DeliverectGatewayResponse> Probe(DeliverectApiGateway gateway) =>
        gateway.SendAuthorizedAsync(Credentials, baseUrl => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/allChannels"), null, default);

    [Fact]
    public async Task Gateway_reuses_one_token_until_it_expires()
    {
        var gateway = NewGateway();
        var first = await Probe(gateway);
        var second = await Probe(gateway);
        Assert.True(first.IsSuccess && second.IsSuccess);
        Assert.Equal(1, _tokensIssued);
        Assert.Contains("token-1", second.Body);

        _now = _now.AddSeconds(601);
        var third = await Probe(gateway);
        Assert.True(third.IsSuccess);
        Assert.Equal(2, _tokensIssued);
        Assert.Contains("token-2", third.Body);
    }

    [Fact]
    public async Task Gateway_refreshes_once_after_a_401_and_retries_with_a_new_request()
    {
        var gateway = NewGateway();
        Assert.True((await Probe(gateway)).IsSuccess);
        lock (_validTokens) _validTokens.Clear();   // the server revokes token-1

        var afterRevoke = await Probe(gateway);
        Assert.True(afterRevoke.IsSuccess);
        Assert.Equal(2, _tokensIssued);
        Assert.Equal(3, _apiCalls);
        Assert.Contains("token-2", afterRevoke.Body);

        // A server that refuses every token: one renewal and one retry, then the refusal comes back.
        lock (_validTokens) { _validTokens.Clear(); _refuseEveryToken = true; }
        var refused = await Probe(gateway);
        Assert.False(refused.IsSuccess);
        Assert.True(refused.AuthFailed);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(3, _tokensIssued);
        Assert.Equal(5, _apiCalls);
    }

    [Fact]
    public async Task Gateway_a_refused_client_gets_no_token_and_no_api_call()
    {
        var gateway = NewGateway();
        var token = await gateway.GetValidAccessTokenAsync(Credentials with { ClientId = "unknown" }, default);
        Assert.NotEqual("Success", token.Code);
        var response = await gateway.SendAuthorizedAsync(Credentials with { ClientId = "unknown" },
            baseUrl => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/allChannels"), null, default);
        Assert.True(response.AuthFailed);
        Assert.Equal(0, _apiCalls);
    }
}
