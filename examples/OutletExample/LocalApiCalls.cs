using System.Net.Http.Json;
using Jasmine.Outlet.Core.Services;

namespace OutletExample;

/// <summary>
/// The LocalAPI routes the client library has no method for (WaiterPad, receipts), called
/// through the same client, so they share its address, API key and JSON options.
/// </summary>
public static class LocalApiCalls
{
    public static Task<T> GetAsync<T>(this JasmineLocalApiClient client, string relativePath)
        => SendAsync<T>(client, client.CreateRequest(HttpMethod.Get, relativePath));

    public static Task<T> PostAsync<T>(this JasmineLocalApiClient client, string relativePath, object body)
    {
        var request = client.CreateRequest(HttpMethod.Post, relativePath);
        request.Content = JsonContent.Create(body, body.GetType(), options: JasmineLocalApiClient.DefaultJsonOptions);
        return SendAsync<T>(client, request);
    }

    private static async Task<T> SendAsync<T>(JasmineLocalApiClient client, HttpRequestMessage request)
    {
        using (request)
        using (var response = await client.HttpClient.SendAsync(request))
        {
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"{request.RequestUri}: {JasmineLocalApiClient.ExtractErrorMessage(body, (int)response.StatusCode)}");
            }
            return (await response.Content.ReadFromJsonAsync<T>(JasmineLocalApiClient.DefaultJsonOptions))!;
        }
    }
}
