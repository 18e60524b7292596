using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// the stand-in host keeps one EngineContext for the process, so test classes run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleCollection.Tests;

/// <summary>The stand-in host with its own fresh SQLite file; a test class shares one</summary>
public class HostFactory : WebApplicationFactory<Program>
{
    public string DataFile { get; } = Path.Combine(Path.GetTempPath(), "simplecollection-tests", Guid.NewGuid().ToString("N"), "nop.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataFile", DataFile);

    /// <summary>A visitor's browser: cookies kept, redirects not followed</summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public async Task<HttpClient> AdminAsync()
    {
        var browser = Browser();
        (await browser.PostAsync("/login", Form())).EnsureRedirect();
        return browser;
    }

    /// <summary>Signs in and installs the plugin from the admin plugin list, once per host</summary>
    public async Task<HttpClient> InstalledAdminAsync()
    {
        var admin = await AdminAsync();
        if (!(await admin.GetStringAsync("/Admin/Plugin/List")).Contains("Uninstall"))
            (await admin.PostAsync("/Admin/Plugin/Install", Form(("systemName", "MelveVo.Plugin.Misc.SimpleCollection")))).EnsureRedirect();
        return admin;
    }

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));
}

public static class HttpExtensions
{
    public static HttpResponseMessage EnsureRedirect(this HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.Redirect && response.StatusCode != HttpStatusCode.Found)
            throw new HttpRequestException($"expected a redirect, got {(int)response.StatusCode}: {response.Content.ReadAsStringAsync().Result}");
        return response;
    }

    public static string Location(this HttpResponseMessage response) => response.Headers.Location?.OriginalString;

    /// <summary>The text of a page, without tags</summary>
    public static string Decode(this string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
}
