/*
 * Renders FreshBooksPage with bUnit against a real FreshBooksApi server process started on a free
 * loopback port. The FreshBooks:ApiUrl and AuthUrl settings point the real FreshBooksService at
 * that process, and a temporary seeded database sits behind the service. InitializeAsync finds the
 * solution root, starts the built server for the current build configuration, and waits until it
 * answers before it wires the services and seeds. The tests drive the page by changing inputs and
 * clicking buttons on the renderer's thread, then check the markup, the snackbar messages, the
 * stored sync log and the Customers page. DisposeAsync resets the time zone, stops the process and
 * deletes the folder.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Bunit;
using Xunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using PridaNor.Application;
using PridaNor.Infrastructure;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Infrastructure.Persistence.Seed;
using PridaNor.Tests.Web;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Integrations;

/// <summary>Tests that set the local time zone run alone.</summary>
[CollectionDefinition(nameof(LocalTimeZoneCollection), DisableParallelization = true)]
public class LocalTimeZoneCollection
{
    /// <summary>Sets the local time zone (null: the machine's own).</summary>
    public static void Use(string? zone)
    {
        // On Unix, .NET takes the local zone from TZ, and null falls back to the machine's zone.
        Environment.SetEnvironmentVariable("TZ", zone);
        // TimeZoneInfo caches the local zone, so the cache is cleared to make the new TZ value
        // take effect.
        TimeZoneInfo.ClearCachedData();
    }
}

/// <summary>
/// FreshBooksPage rendered on its own (the layout's licence check stays refused) with the real
/// FreshBooksService pointed, through the FreshBooks:ApiUrl/AuthUrl settings, at the stand-in
/// started on a loopback port. They run alone, as one test sets the local time zone.
/// </summary>
[Collection(nameof(LocalTimeZoneCollection))]
public class FreshBooksPageTests : IAsyncLifetime
{
    /// <summary>
    /// A unique folder for each test instance, holding the page's database.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pridanor-fbpage-" + Guid.NewGuid().ToString("N"));
    private readonly BunitContext _ctx = new();
    private Process _standIn = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // A port that is free at this moment, used as the server's address.
        var port = PridaNor.Desktop.Program.FreePort();
        _url = $"http://127.0.0.1:{port}";
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PridaNor.sln"))) root = Path.GetDirectoryName(root)!;
        // The output folder looks like bin/<configuration>/<framework>/, so after the trailing
        // separator is trimmed, its parent's name is the configuration. For example,
        // ".../bin/Release/net10.0/" gives "Release". The server is then run from the same
        // configuration.
        var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        _standIn = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(root, "stubs", "FreshBooksApi", "bin", config, "net10.0", "FreshBooksApi.dll"), "--urls", _url])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        })!;
        using var http = new HttpClient();
        // Polls every 200 ms until the server answers with any HTTP status. If the process exits
        // first, the loop throws with its error output. After 100 failed tries, the next
        // HttpRequestException matches no catch and ends the setup.
        for (var i = 0; ; i++)
        {
            try { await http.GetAsync(_url + "/oauth/authorize"); break; }
            catch (HttpRequestException) when (i < 100 && !_standIn.HasExited) { await Task.Delay(200); }
            catch (HttpRequestException) when (_standIn.HasExited) { throw new InvalidOperationException("The stand-in did not start: " + await _standIn.StandardError.ReadToEndAsync()); }
        }

        Directory.CreateDirectory(_dir);
        // Both the API and the auth settings point at the local server, so the authorization URL
        // the page shows can be fetched directly.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FreshBooks:ApiUrl"] = _url, ["FreshBooks:AuthUrl"] = _url
        }).Build();
        _ctx.Services.AddLogging().AddApplication().AddInfrastructure(Path.Combine(_dir, "page.db"), configuration);
        _ctx.Services.AddMudServices();
        // Loose mode lets JavaScript calls that have no setup return default values, which keeps
        // MudBlazor's interop calls from failing.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        using var scope = _ctx.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
        // Seeding needs a scoped context, so a scope is created only for this step.
        await DatabaseSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>());
    }

    public async Task DisposeAsync()
    {
        // Resets TZ even when the test fails, so later tests see the machine's own zone.
        LocalTimeZoneCollection.Use(null);
        // The second test may already have killed the process.
        if (!_standIn.HasExited) _standIn.Kill();
        _standIn.Dispose();
        await _ctx.DisposeAsync();
        // Closes pooled SQLite connections so the database file can be deleted. An IOException
        // during deletion is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // Found and clicked on the renderer's thread, so no re-render comes between.
    private static void Click(IRenderedComponent<FreshBooksPage> cut, string text) =>
        WebTestBase.OnRenderer(cut, () => cut.FindAll("button").First(b => b.TextContent.Contains(text)).Click());

    /// <summary>
    /// The message of the most recent snackbar, which is the page's feedback for the last action.
    /// </summary>
    private string LastSnackbar() => _ctx.Services.GetRequiredService<ISnackbar>().ShownSnackbars.Last().Message;

    [Fact]
    public async Task Connect_with_a_code_then_sync_contacts_lists_the_customers_and_the_run()
    {
        LocalTimeZoneCollection.Use("Asia/Singapore"); // 8 hours ahead of the UTC the run is stored in
        var cut = _ctx.Render<FreshBooksPage>();
        // Waits for the first render to finish before inputs are looked up by index.
        cut.WaitForAssertion(() => Assert.Contains("Save Credentials", cut.Markup));
        // Inputs are used by their order: 0 is the client ID, 1 the client secret and 2 the
        // authorization code.
        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[0].Change("stub-client-id"));
        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[1].Change("stub-client-secret"));
        Click(cut, "Save Credentials");
        Click(cut, "Get Auth URL");
        // The page shows the authorization URL in a code element.
        var authUrl = cut.WaitForElement("code").TextContent;

        // The user opens the URL in a browser and copies the code shown there.
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(authUrl);
        // Takes the authorization code from the code element on the server's authorization page.
        var code = Regex.Match(page, "<code id=\"code\">([^<]+)</code>").Groups[1].Value;
        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[2].Change(code));
        Click(cut, "Connect");
        // The account ID shown comes from the server's answer after the code exchange.
        cut.WaitForAssertion(() => Assert.Contains("Account ID: xZ12ab", cut.Markup));

        Click(cut, "Sync Contacts");
        cut.WaitForAssertion(() => Assert.Equal("Contacts sync completed.", LastSnackbar()));
        // The history table has exactly one row for this run, and that row reads Contacts and
        // Success.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr"), r => r.TextContent.Contains("Contacts") && r.TextContent.Contains("Success")));
        using (var scope = _ctx.Services.GetRequiredService<IServiceScopeFactory>().CreateScope())
        {
            var started = scope.ServiceProvider.GetRequiredService<PridaNorDbContext>().IntegrationSyncLogs.Single().SyncStartedAt;
            // The start time is stored in UTC, and the page shows it in local time. With the zone
            // at UTC+8, a stored 02:15 appears as 10:15 in dd/MM/yyyy HH:mm.
            Assert.Contains(started.AddHours(8).ToString("dd/MM/yyyy HH:mm"), cut.Find("tbody tr").TextContent);
        }

        // A second page rendered from the same services, so the synced clients are read from the
        // same database.
        var customers = _ctx.Render<CustomersPage>();
        customers.WaitForAssertion(() =>
        {
            Assert.Contains("Harbour Cafe Pte Ltd", customers.Markup);
            Assert.Contains("Priya Nair", customers.Markup);
            Assert.Contains("Orchid Design LLP", customers.Markup);
        });
    }

    [Fact]
    public void The_page_shows_why_connecting_fails_no_client_id_a_wrong_code_and_the_api_unreachable()
    {
        var cut = _ctx.Render<FreshBooksPage>();
        cut.WaitForAssertion(() => Assert.Contains("Save Credentials", cut.Markup));

        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[0].Change("stub-client-id"));      // typed but never saved
        Click(cut, "Get Auth URL");
        // The ID was only typed into the field, so the service still has no saved client ID to
        // build a URL from.
        cut.WaitForAssertion(() => Assert.Equal("Save the FreshBooks client ID first.", LastSnackbar()));

        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[1].Change("stub-client-secret"));
        Click(cut, "Save Credentials");
        // Credentials are saved this time, so the failure comes from FreshBooks rejecting the code
        // rather than from missing settings.
        WebTestBase.OnRenderer(cut, () => cut.FindAll("input")[2].Change("not-a-code"));
        Click(cut, "Connect");
        cut.WaitForAssertion(() => Assert.StartsWith("FreshBooks refused the authorization code", LastSnackbar()));

        _standIn.Kill();
        // Waits for the process to exit, so the next Connect reaches a closed port.
        _standIn.WaitForExit();
        Click(cut, "Connect");
        cut.WaitForAssertion(() => Assert.StartsWith("FreshBooks could not be reached", LastSnackbar()));
        // None of the three attempts left the page connected.
        Assert.DoesNotContain("Connected to FreshBooks", cut.Markup);
    }
}
