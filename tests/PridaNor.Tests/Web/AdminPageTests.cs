/*
 * Drives the admin-side pages through bUnit against the test base's database and services:
 * employees, MassSync settings and outbox tiles, companies, the licence page, the navigation menu
 * and the settings page's update check. Each test renders a page and acts on it with the base's
 * Click, Type and OnRenderer helpers. It then waits for the markup or the messages collected in
 * Snacks to settle, and checks the stored rows or service state behind the page. The update server
 * address lives in a static field, so the same address goes into the program's configuration and
 * into the listener that the update test starts.
 */
using System.Net;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MudBlazor;
using Xunit;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Services;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Web.Components.Pages;
using Quaverix.SyncClient;

namespace PridaNor.Tests.Web;

/// <summary>
/// The configuration handed to the base points Updates:ServerBaseUrl at UpdateServer. Because the
/// field is static, it is initialised before this base-constructor argument is evaluated.
/// </summary>
public class AdminPageTests() : WebTestBase(configuration: new ConfigurationBuilder()
    .AddInMemoryCollection([new("Updates:ServerBaseUrl", UpdateServer)]).Build())
{
    // The update server the program is pointed at; the update check test answers on it.
    private static readonly string UpdateServer = $"http://127.0.0.1:{PridaNor.Desktop.Program.FreePort()}/";

    private PridaNorDbContext Db => Get<PridaNorDbContext>();

    [Fact]
    public async Task Employees_are_added_edited_and_deleted_with_the_licence_refused_and_no_quota_shown()
    {
        // The dialog provider is rendered on its own because the add and edit forms open inside
        // it, not inside the page's markup.
        var dialogs = Render<MudDialogProvider>();
        var cut = Render<EmployeesPage>();
        Click(cut, "Add Employee");
        // The dialog appears asynchronously, so typing is retried inside WaitForAssertion until
        // the Employee ID field exists.
        dialogs.WaitForAssertion(() => Type(dialogs, "Employee ID", "E001"));
        Type(dialogs, "First Name", "Wei Ming");
        Click(dialogs, "Save");
        // Only the ID and first name are filled, so saving is refused with the required-fields
        // message and the dialog stays open for the last name.
        cut.WaitForAssertion(() => Assert.Contains("Employee ID, First Name, and Last Name are required.", Snacks));

        Type(dialogs, "Last Name", "Tan");
        Click(dialogs, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Wei Ming Tan", cut.Markup));
        // With the licence refused, the page shows no count of employees used.
        Assert.DoesNotContain("employees used", cut.Markup);

        // In the row holding E001, the first button opens the edit dialog and the second, used
        // further down, deletes the employee.
        OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("E001")).QuerySelectorAll("button")[0].Click());
        dialogs.WaitForAssertion(() => Type(dialogs, "Department", "Finance"));
        Click(dialogs, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Finance", cut.Markup));

        OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("E001")).QuerySelectorAll("button")[1].Click());
        cut.WaitForAssertion(() => Assert.Contains("Employee deleted.", Snacks));
        Assert.DoesNotContain("Wei Ming Tan", cut.Markup);
        // An empty table shows the delete reached the database, not just the grid.
        Assert.Empty(await Db.Employees.ToListAsync());
    }

    [Fact]
    public async Task MassSync_settings_are_saved_and_the_status_tiles_count_the_outbox_of_the_programs_database()
    {
        // Pointing the sync client at the same database file the context uses makes the outbox
        // tables created below the ones the page counts.
        Get<IOptions<SyncClientOptions>>().Value.DatabasePath = Fx.DbPath;
        // The {0}… placeholders become SQL parameters. The three outbox rows share table,
        // operation and timestamp, and differ in key and IsPushed: one row is unpushed and two are
        // pushed.
        await Db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE _SyncOutbox (Id INTEGER PRIMARY KEY AUTOINCREMENT, TableName TEXT NOT NULL, NaturalKey TEXT NOT NULL, Operation TEXT NOT NULL, UpdatedAt TEXT NOT NULL, IsPushed INTEGER NOT NULL);
            CREATE TABLE _SyncMeta (Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
            INSERT INTO _SyncOutbox (TableName, NaturalKey, Operation, UpdatedAt, IsPushed) VALUES ({0}, {1}, {2}, {3}, 0), ({0}, {4}, {2}, {3}, 1), ({0}, {5}, {2}, {3}, 1);
            """, "Contacts", "Lim Trading", "Upsert", "2026-12-01T00:00:00Z", "Koh Supplies", "Tan & Co");

        var cut = Render<MassSyncPage>();
        // The ampersand in the last key appears HTML-encoded in the markup. Waiting for it shows
        // that the outbox rows have loaded.
        cut.WaitForAssertion(() => Assert.Contains("Tan &amp; Co", cut.Markup));
        // One row has IsPushed 0 and two have 1, so the tiles read 1 pending and 2 pushed.
        Assert.Matches("Pending Push</span><h5[^>]*>1</h5>", cut.Markup);
        Assert.Matches("Total Pushed</span><h5[^>]*>2</h5>", cut.Markup);

        // Before any hub URL or key is entered, the connection test is refused with a message.
        Click(cut, "Test Connection");
        Assert.Contains("Enter Hub URL and API Key first.", Snacks);
        Type(cut, "Hub URL", "https://hub.example.sg");
        Type(cut, "API Key", "key-123");
        Click(cut, "Save Settings");
        cut.WaitForAssertion(() => Assert.Contains("MassSync settings saved. Restart the app for changes to take effect.", Snacks));
        // IgnoreQueryFilters reads the settings rows whatever global filters the context applies,
        // and the prefix keeps only the MassSync keys.
        var saved = await Db.CompanySettings.IgnoreQueryFilters().Where(s => s.Key.StartsWith("MassSync:")).ToDictionaryAsync(s => s.Key, s => s.Value);
        Assert.Equal(("https://hub.example.sg", "key-123"), (saved["MassSync:HubUrl"], saved["MassSync:ApiKey"]));
    }

    [Fact]
    public async Task Companies_page_creates_switches_to_and_deactivates_a_company_but_not_without_a_name()
    {
        var cut = Render<CompaniesPage>();
        // Only the UEN is filled at first, so Create must fail on the missing name.
        Type(cut, "UEN", "202612345K");
        Click(cut, "Create");
        cut.WaitForAssertion(() => Assert.Contains("Name is required", cut.Markup));

        Type(cut, "Name", "Second Venture Pte Ltd");
        Click(cut, "Create");
        cut.WaitForAssertion(() => Assert.Contains("202612345K", cut.Markup));
        // History records every navigation. Exactly one entry after creating, with ForceLoad set,
        // means creation triggered a full reload.
        var reloads = Get<BunitNavigationManager>().History;
        Assert.True(reloads.Single().Options.ForceLoad); // the layout's app bar loads the companies again
        // The new company's id comes from the authentication service, so the switch below can be
        // compared with the session.
        var id = (await Get<IAuthenticationService>().GetUserCompaniesAsync()).Single(c => c.Name == "Second Venture Pte Ltd").Id;

        OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("Second Venture")).QuerySelectorAll("button").First(b => b.TextContent == "Switch").Click());
        // Switching stores the company in the session, and the second force-load entry in History
        // shows another full reload.
        cut.WaitForAssertion(() => Assert.Equal(id, Get<ISessionStore>().CompanyId));
        Assert.Equal(2, reloads.Count(h => h.Options.ForceLoad));

        OnRenderer(cut, () => cut.FindAll("tr").First(r => r.TextContent.Contains("Second Venture")).QuerySelectorAll("button").First(b => b.TextContent == "Deactivate").Click());
        cut.WaitForAssertion(() => Assert.Contains("Inactive", cut.Markup));
        // Deactivating keeps the company in the user's list but with IsActive false.
        Assert.False((await Get<IAuthenticationService>().GetUserCompaniesAsync()).Single(c => c.Id == id).IsActive);
    }

    [Fact]
    public void Licence_page_reports_the_refusal_stays_on_check_again_and_signs_out()
    {
        // Starting at /license lets the Uri checks below tell whether any button navigated away.
        Get<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/license");
        var cut = Render<LicensePage>();
        cut.WaitForAssertion(() => Assert.Contains("cannot be validated", cut.Markup));
        Click(cut, "Check again");
        // The licence is still refused, so Check again leaves the address on the licence page.
        Assert.EndsWith("/license", Uri);

        Click(cut, "Sign out");
        cut.WaitForAssertion(() => Assert.EndsWith("/login", Uri));
        // Signing out both moves to the login page and clears the session's authentication.
        Assert.False(Get<ISessionStore>().IsAuthenticated);
    }

    [Fact]
    public void Every_menu_link_opens_a_page_of_the_program()
    {
        // Collects every route template declared by a RouteAttribute in the web assembly, reached
        // through the NotFound page's type.
        var routes = typeof(NotFound).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes(typeof(Microsoft.AspNetCore.Components.RouteAttribute), false))
            .Select(a => ((Microsoft.AspNetCore.Components.RouteAttribute)a).Template).ToHashSet();
        // The menu's anchors are read by href; the null-forgiving operator assumes every anchor
        // has one.
        var links = Render<PridaNor.Web.Components.Layout.NavMenu>().FindAll("a").Select(a => a.GetAttribute("href")!).ToList();
        // The count pins the menu to 28 links, and each href must equal a template exactly. A link
        // carrying a query, or one pointing to a parameterised route, would therefore fail.
        Assert.Equal(28, links.Count);
        Assert.All(links, href => Assert.Contains(href, routes));
    }

    [Fact]
    public void Settings_page_shows_the_installed_version_and_the_newer_one_the_update_server_offers()
    {
        // The listener takes the same prefix the configuration was given, so the page's update
        // check reaches it.
        using var server = new HttpListener { Prefixes = { UpdateServer } };
        server.Start();
        // Only one request is served: the task takes a single context, answers it and ends.
        _ = Task.Run(async () =>
        {
            var call = await server.GetContextAsync();
            // Only the latest-release path gets 200; any other path gets 404, still with the same
            // body.
            call.Response.StatusCode = call.Request.Url!.AbsolutePath == "/api/updates/PridaNor/stable/latest" ? 200 : 404;
            await call.Response.OutputStream.WriteAsync("""{"Version":"1.2.0","ForceUpdate":false}"""u8.ToArray());
            call.Response.Close();
        });
        var cut = Render<SettingsPage>();
        cut.WaitForAssertion(() => Assert.Contains("Version 1.2.0 is available.", cut.Markup));
        // The page reports 1.0.0 as installed, so the offered 1.2.0 counts as newer.
        Assert.Contains("Installed version: 1.0.0", cut.Markup);
        // The not-found page is rendered here as well and must show its fixed heading.
        var notFound = Render<NotFound>();
        Assert.Contains("Page not found", notFound.Markup);
    }
}
