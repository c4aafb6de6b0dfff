using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jasmine.Tests.LocalApi;

/// <summary>
/// The LocalAPI run in-process as Program.cs builds it, with its appsettings.json (the stand-ins
/// from scripts/start-standins.sh; environment variables such as ConnectionStrings__POSConnString
/// override them). Client carries the first active key of ApiKeys.
/// Use it through [Collection(LocalApiCollection.Name)]: one program for all LocalAPI tests.
/// </summary>
public sealed class LocalApiFixture : IDisposable
{
    public WebApplicationFactory<JasmineLocalAPI.Program> Factory { get; } = new();

    public IConfiguration Configuration => Factory.Services.GetRequiredService<IConfiguration>();

    public string ApiKey { get; }

    /// <summary>Client with the X-Api-Key header.</summary>
    public HttpClient Client { get; }

    public LocalApiFixture()
    {
        // An earlier build's installer under the file name the cloud gives the new one: the update
        // check must download the new build, not launch this.
        var updates = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Updates")).FullName;
        File.WriteAllText(Path.Combine(updates, "JasmineLocalAPI_Setup_5.2.0.exe"), "an earlier build");
        ApiKey = Configuration.GetSection("ApiKeys").GetChildren()
            .First(k => k.GetValue("IsActive", true))["Key"]!;
        Client = Factory.CreateClient();
        Client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
    }

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class LocalApiCollection : ICollectionFixture<LocalApiFixture>
{
    public const string Name = "LocalApi";
}
