/*
 * Runs two complete program nodes, each with its own SQLite file under a per-test temp directory,
 * against a hub app started on a loopback port. Tests write through a node's DbContext or its
 * application services, drive sync cycles, then read the other node's database to check what
 * arrived. StartHubAsync must run before any node starts, because each node's configuration reads
 * _hubUrl. Every node is recorded in _nodes. DisposeAsync stops and disposes the nodes, then the
 * hub, then deletes the directory.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using Contact = PridaNor.Domain.Entities.Contact;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Tests.Integrations;
using Quaverix.SyncClient;
using Quaverix.SyncClient.Models;
using Quaverix.SyncClient.Services;
using Xunit;

namespace PridaNor.Tests.Sync;

/// <summary>
/// Two program databases, each wired by AddInfrastructure with its own API key, kept in step
/// through the stand-in hub (stubs/SyncHub) on a loopback port. Sync cycles are driven with
/// SyncAgent.TriggerSyncNow. They run alone, as one test sets the local time zone.
/// </summary>
[Collection(nameof(LocalTimeZoneCollection))]
public class MassSyncTests : IAsyncLifetime
{
    /// <summary>
    /// A new temp directory per test instance. It holds each node's database file and any test
    /// files, and is removed on dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("massync").FullName;
    private readonly List<Node> _nodes = [];
    private WebApplication? _hub;
    private string _hubUrl = "";

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Each agent is stopped before its service provider is disposed, and all nodes are torn
        // down before the hub.
        foreach (var n in _nodes) { await n.Agent.StopAsync(default); await n.Sp.DisposeAsync(); }
        if (_hub is not null) await _hub.DisposeAsync();
        // Clears any local time zone a test set through LocalTimeZoneCollection.Use, so later
        // tests in the collection start from the default.
        LocalTimeZoneCollection.Use(null);
        // Pooled SQLite connections keep the database files open. Clearing the pools lets the
        // directory delete succeed. An IOException on delete is swallowed, so it never fails the
        // test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task StartHubAsync(params string[] settings)
    {
        _hubUrl = $"http://127.0.0.1:{PridaNor.Desktop.Program.FreePort()}";
        // The hub knows only key-a (as NodeA) and key-b (as NodeB). A test's extra settings are
        // appended after these fixed arguments.
        _hub = SyncHub.HubApp.Build(["--urls", _hubUrl, "--Logging:LogLevel:Default=Warning",
            "--SyncHub:ApiKeys:key-a=NodeA", "--SyncHub:ApiKeys:key-b=NodeB", .. settings]);
        await _hub.StartAsync();
    }

    /// <summary>
    /// The API key also names the node's database file, so key-a and key-b get separate databases.
    /// The optional configure callback is registered after AddInfrastructure, so it runs after any
    /// SyncClientOptions setup done there.
    /// </summary>
    private async Task<Node> StartNodeAsync(string apiKey, Action<SyncClientOptions>? configure = null)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        { ["MassSync:HubUrl"] = _hubUrl, ["MassSync:ApiKey"] = apiKey }).Build();
        var services = new ServiceCollection().AddLogging().AddApplication()
            .AddInfrastructure(Path.Combine(_dir, apiKey + ".db"), config);
        if (configure is not null) services.Configure(configure);
        var node = new Node(services.BuildServiceProvider());
        _nodes.Add(node);
        // The schema is created before the agent starts.
        await node.SaveAsync(db => db.Database.EnsureCreated());
        await node.Agent.StartAsync(default);
        // Polls up to 150 times at 100 ms, about 15 seconds, for IsReady. The assertion's message
        // is LastError.
        for (var i = 0; i < 150 && !node.Status.Current.IsReady; i++) await Task.Delay(100);
        Assert.True(node.Status.Current.IsReady, node.Status.Current.LastError);
        return node;
    }

    private async Task<(Node A, Node B)> StartNodesAsync(Func<string, Action<SyncClientOptions>>? configure = null)
    {
        // Both nodes start at once. configure is called with each key to get that node's own
        // options callback.
        var nodes = await Task.WhenAll(StartNodeAsync("key-a", configure?.Invoke("key-a")), StartNodeAsync("key-b", configure?.Invoke("key-b")));
        return (nodes[0], nodes[1]);
    }

    /// <summary>Runs one full push/pull cycle on each node in turn.</summary>
    private static async Task CycleAsync(params Node[] nodes)
    {
        // Nodes cycle in the order given. CycleAsync(a, b) lets b pull what a just pushed, and a
        // trailing a lets a pull b's push.
        foreach (var n in nodes)
        {
            var before = DateTime.UtcNow;
            // Waits for Idle with a LastSync no earlier than this node's wait began, so a cycle
            // that ended before the call does not count. A sync is triggered on the first poll and
            // every fifth after, about every 500 ms. The test fails after 150 polls, about 15
            // seconds.
            for (var i = 0; n.Status.Current is not { State: SyncState.Idle, LastSync: { } t } || t < before; i++)
            {
                Assert.True(i < 150, "sync cycle did not finish");
                if (i % 5 == 0) n.Agent.TriggerSyncNow();
                await Task.Delay(100);
            }
        }
    }

    private sealed record Node(ServiceProvider Sp)
    {
        public SyncAgent Agent => Sp.GetRequiredService<SyncAgent>();
        public SyncStatusProvider Status => Sp.GetRequiredService<SyncStatusProvider>();

        /// <summary>
        /// Each call gets its own scope and context. Anything change saves itself is already
        /// committed when SaveChangesAsync runs.
        /// </summary>
        public async Task SaveAsync(Action<PridaNorDbContext> change)
        {
            using var scope = Sp.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PridaNorDbContext>();
            change(db);
            await db.SaveChangesAsync();
        }

        public T Read<T>(Func<PridaNorDbContext, T> query)
        {
            using var scope = Sp.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>());
        }

        /// <summary>
        /// Single throws unless exactly one company has that name, so each node must hold one
        /// "Example Co".
        /// </summary>
        public int CompanyId(string name = "Example Co") => Read(db => db.Companies.Single(c => c.Name == name).Id);

        /// <summary>A scope signed in as a newly registered user (linked to the first company), as after the login screen.</summary>
        public async Task<IServiceScope> SignUpAsync()
        {
            // The scope is returned undisposed, and the caller disposes it. Services resolved from
            // it act as the registered user.
            var scope = Sp.CreateScope();
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthenticationService>().RegisterAsync("owner@x.sg", "", "1234", "Owner")).IsSuccess);
            return scope;
        }
    }

    [Fact] // S4: rows saved together with their new parent reach the outbox with real keys
    public async Task InvoiceWithLines_AndEmployee_SavedOnA_ArriveOnB()
    {
        await StartHubAsync();
        var (a, b) = await StartNodesAsync();
        // Because B's ids now differ from A's, the checks below pass only if foreign keys are
        // mapped on B rather than copied from A.
        await b.SaveAsync(db => db.Companies.Add(new Company { Name = "Other Co" })); // shifts B's ids
        await a.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
        var co = a.CompanyId();
        // Account, contact, invoice, both lines and the employee are all new in one save, so the
        // lines' InvoiceId and AccountId values exist only once the save assigns them.
        await a.SaveAsync(db =>
        {
            var account = new Account { CompanyId = co, Code = "4000", Name = "Sales" };
            db.Employees.Add(new Employee { CompanyId = co, EmployeeId = "EMP-1", FirstName = "Tan" });
            db.Invoices.Add(new Invoice
            {
                CompanyId = co, InvoiceNumber = "INV-1", Total = 100m,
                Contact = new Contact { CompanyId = co, Name = "Acme", ContactType = ContactType.Customer },
                Lines = [new InvoiceLine { Account = account, Description = "Consulting", Amount = 100m },
                    new InvoiceLine { Account = account, Description = "Hosting | March", Amount = 20m }], // a key part holding the delimiter
            });
        });

        await CycleAsync(a, b);

        var coB = b.CompanyId();
        var invoice = b.Read(db => db.Invoices.Include(i => i.Lines).Single(i => i.InvoiceNumber == "INV-1"));
        Assert.Equal(coB, invoice.CompanyId);
        Assert.Equal(["Consulting", "Hosting | March"], invoice.Lines.Select(l => l.Description).Order());
        var line = invoice.Lines.Single(l => l.Description == "Consulting");
        // The line's AccountId must be B's own account with code 4000 in B's company.
        Assert.Equal(b.Read(db => db.Accounts.Single(x => x.Code == "4000" && x.CompanyId == coB).Id), line.AccountId);
        Assert.Equal("Tan", b.Read(db => db.Employees.Single(e => e.EmployeeId == "EMP-1" && e.CompanyId == coB).FirstName));
    }

    [Fact] // pulled dates are stored as EF stores them, at A's clock time; edits pulled together leave B with A's lines
    public async Task InvoiceCreatedAndEditedOnA_ReadsTheSameOnB()
    {
        await StartHubAsync();
        var (a, b) = await StartNodesAsync();
        await a.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
        await a.SaveAsync(db =>
        {
            db.Accounts.Add(new Account { CompanyId = a.CompanyId(), Code = "4000", Name = "Sales" });
            db.Contacts.Add(new Contact { CompanyId = a.CompanyId(), Name = "Acme", ContactType = ContactType.Customer });
        });
        LocalTimeZoneCollection.Use("Asia/Singapore"); // A, 8 hours ahead of B; the form's DateTime.Today carries A's offset to the hub
        // day is local midnight in Singapore, the zone set just above.
        var (account, contact, day) = (a.Read(db => db.Accounts.Single().Id), a.Read(db => db.Contacts.Single().Id), new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Local));
        InvoiceLineDto Line(string text, decimal amount) => new(0, account, "", text, 1, amount, amount, null, 0, GstType.StandardRated);
        using var scope = await a.SignUpAsync();
        var invoices = scope.ServiceProvider.GetRequiredService<IInvoiceService>();
        var created = await invoices.CreateInvoiceAsync(new InvoiceDto(0, "", InvoiceType.Sales, contact, "", day, day.AddDays(30),
            InvoiceStatus.Draft, 0, 0, 0, 0, null, [Line("Design", 1500), Line("Hosting", 300)]));
        await CycleAsync(a, b);

        // B's agent is stopped here.
        await b.Agent.StopAsync(default); // B is not running while A edits twice, pushing after each
        foreach (var (text, amount) in new[] { ("Design v2", 1700m), ("Design v3", 1750m) })
        {
            // `with` keeps the created invoice's values and replaces only its lines. Each pass
            // changes the Design line and keeps Hosting at 300.
            await invoices.UpdateInvoiceAsync(created.Value! with { Lines = [Line(text, amount), Line("Hosting", 300)] });
            await CycleAsync(a);
        }
        // B reads in UTC while A wrote in Singapore time. DateTime equality compares ticks and
        // ignores Kind, so the check below needs the stored dates to keep A's wall-clock value.
        LocalTimeZoneCollection.Use("UTC");
        await b.Agent.StartAsync(default);
        await CycleAsync(b); // one pull holds both edits
        Assert.Equal(["Design v3", "Hosting"], b.Read(db => db.InvoiceLines.OrderBy(l => l.Description).Select(l => l.Description).ToList()));
        var invoice = b.Read(db => db.Invoices.Single());
        Assert.Equal((day, day.AddDays(30)), (invoice.IssueDate, invoice.DueDate));
        using var scopeB = b.Sp.CreateScope();
        // 2050 = 1750 + 300, the Design v3 and Hosting lines. Neither superseded Design line (1500
        // or 1700) is counted.
        Assert.Equal(2050m, Assert.Single(await scopeB.ServiceProvider.GetRequiredService<IReportService>().GetAgedReceivablesAsync(day)).Total);
    }

    [Fact] // S5: keys holding an enum or a date are the same on save and on pull, so edits update
    public async Task ContactAndPaymentEditedOnA_UpdateTheSameRowsOnB_AndSoftDeleteArrives()
    {
        await StartHubAsync();
        var (a, b) = await StartNodesAsync();
        await a.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
        await a.SaveAsync(db =>
        {
            db.Contacts.Add(new Contact { CompanyId = a.CompanyId(), Name = "Acme", ContactType = ContactType.Vendor });
            // PaymentDate is a local-kind-unspecified date and ContactType is an enum, and both
            // values are reused when the edits arrive.
            db.Payments.Add(new Payment { CompanyId = a.CompanyId(), PaymentDate = new DateTime(2024, 3, 5), Reference = "R1", Amount = 10m });
        });
        await CycleAsync(a, b);
        // This SaveChanges commits the edits inside the callback, which leaves nothing pending for
        // SaveAsync's own SaveChangesAsync.
        await a.SaveAsync(db => { db.Contacts.Single().Email = "ap@acme.sg"; db.Payments.Single().Amount = 25m; db.SaveChanges(); }); // a synchronous save
        await CycleAsync(a, b);
        var contact = b.Read(db => db.Contacts.Single());
        // ContactType is still Vendor, so the edit updated the existing row on B.
        Assert.Equal(("ap@acme.sg", ContactType.Vendor), (contact.Email, contact.ContactType));
        Assert.Equal(25m, b.Read(db => db.Payments.Single().Amount));

        await a.SaveAsync(db => db.Contacts.Remove(db.Contacts.Single()));
        await CycleAsync(a, b);
        // The read ignores query filters, so the row is found whether or not a filter excludes
        // deleted rows.
        Assert.True(b.Read(db => db.Contacts.IgnoreQueryFilters().Single(c => c.Name == "Acme").IsDeleted));
    }

    [Fact]
    public async Task PulledUserEdit_KeepsLocalRole()
    {
        await StartHubAsync();
        var (a, b) = await StartNodesAsync();
        // Both nodes hold a user with the same email before any sync, so A's edit must match B's
        // existing row.
        await a.SaveAsync(db => db.Users.Add(new User { Email = "u@x.sg", FullName = "U", Role = UserRole.Business }));
        await b.SaveAsync(db => db.Users.Add(new User { Email = "u@x.sg", FullName = "U", Role = UserRole.Business }));
        await a.SaveAsync(db => { var u = db.Users.Single(); u.FullName = "Renamed"; u.Role = UserRole.Admin; });
        await CycleAsync(a, b);

        var user = b.Read(db => db.Users.Single());
        Assert.Equal("Renamed", user.FullName);
        // The name change arrives, but B keeps its own Business role instead of A's Admin.
        Assert.Equal(UserRole.Business, user.Role);
    }

    [Fact] // a user new to B lands with a new local user's role; MassSync settings saved on A stay on A
    public async Task UserRegisteredOnA_ArrivesOnBAsBusiness_AndMassSyncSettingsStayOnA()
    {
        await StartHubAsync();
        var (a, b) = await StartNodesAsync();
        await a.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
        using (var scope = await a.SignUpAsync()) // the first user here, so Admin on A
        {
            var db = scope.ServiceProvider.GetRequiredService<PridaNorDbContext>();
            // CompanyId 0, with the key as its Key.
            db.CompanySettings.Add(new CompanySetting { Key = "MassSync:ApiKey", Value = "key-a", CompanyId = 0 }); // as MassSyncPage saves it
            await db.SaveChangesAsync();
        }
        await CycleAsync(a, b);

        // Admin on A, but Business on B.
        Assert.Equal(UserRole.Business, b.Read(db => db.Users.Single(u => u.Email == "owner@x.sg").Role));
        Assert.Equal(0, a.Read(db => db.CompanySettings.Single().CompanyId));
        // The setting is still on A with CompanyId 0 and never reaches B.
        Assert.Empty(b.Read(db => db.CompanySettings.ToList()));
    }

    [Fact] // S3: on shared tables (skip fields set), and on others with skip fields, the newer edit wins on both nodes
    public async Task ConcurrentUserEdits_NewerWinsOnBothNodes()
    {
        await StartHubAsync();
        // The same callback is used for both keys, so both nodes skip TaxIdNumber when pulling
        // Employees.
        var (a, b) = await StartNodesAsync(_ => o => o.SkipFieldsOnPull["Employees"] = ["TaxIdNumber"]);
        // Each node builds the same user, company and employee by itself, so the rows already
        // match by business key before any sync.
        foreach (var n in new[] { a, b })
        {
            await n.SaveAsync(db => db.Users.Add(new User { Email = "u@x.sg", FullName = "U" }));
            await n.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
            await n.SaveAsync(db => db.Employees.Add(new Employee { CompanyId = n.CompanyId(), EmployeeId = "EMP-1", FirstName = "E" }));
        }
        await a.SaveAsync(db => { db.Users.Single().FullName = "A-older"; db.Employees.Single().FirstName = "A-older"; });
        // B's edits are saved after A's, so they carry the later time.
        await b.SaveAsync(db => { db.Users.Single().FullName = "B-newer"; db.Employees.Single().FirstName = "B-newer"; });
        // In the order a, b, a, b's pull sees A's older edit, and the final a cycle brings B's
        // newer edit back to A.
        await CycleAsync(a, b, a);

        Assert.Equal("B-newer", a.Read(db => db.Users.Single().FullName));
        Assert.Equal("B-newer", b.Read(db => db.Users.Single().FullName));
        Assert.Equal("B-newer", a.Read(db => db.Employees.Single().FirstName));
        Assert.Equal("B-newer", b.Read(db => db.Employees.Single().FirstName));
    }

    [Fact]
    public async Task RefusedPushes_MoveToDeadLetterAfterTenCycles()
    {
        await StartHubAsync();
        // "revoked-key" is not among the hub's keys, so every push from this node is refused.
        var n = await StartNodeAsync("revoked-key");
        await n.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
        for (var i = 0; i < 10; i++)
        {
            // Checked before each cycle, so after nine refused cycles there is still no dead
            // letter.
            Assert.Equal(0, n.Status.Current.DeadLetterCount);
            await CycleAsync(n);
        }
        // After the tenth cycle the company insert leaves the outbox for the dead-letter store.
        Assert.Equal((0, 1), (n.Status.Current.PendingOutboxCount, n.Status.Current.DeadLetterCount));
    }

    [Fact] // S2: a hub-requested reseed that is deferred leaves InitialSeedDone false
    public async Task DeferredReseed_IsNotReportedDone()
    {
        // An empty table list, with a reseed requested for the app NodeA that key-a maps to.
        await StartHubAsync("--SyncHub:Tables=", "--SyncHub:ReseedApps=NodeA");
        var a = await StartNodeAsync("key-a");
        Assert.False(a.Status.Current.InitialSeedDone);
    }

    [Fact] // S1: a downloaded file's path is written back to the row its FK-resolved key names; rows naming
           // files missing here, or one that can't be read, don't hold back the others
    public async Task PulledFile_PathIsRewrittenOnTheReceivingRow()
    {
        await StartHubAsync();
        // Each node stores files under a directory named after its key, and HrDocuments.FilePath
        // is declared a file path field.
        var (a, b) = await StartNodesAsync(key => o => { o.FileStorageDirectory = Path.Combine(_dir, key); o.FilePathFields["HrDocuments"] = ["FilePath"]; });
        await b.SaveAsync(db => db.Companies.Add(new Company { Name = "Other Co" })); // shifts B's ids
        // source exists only during A's push, locked is held open while A cycles, and the gone
        // paths never exist.
        var (source, locked, gone) = (Path.Combine(_dir, "contract.pdf"), Path.Combine(_dir, "locked.pdf"), Path.Combine(_dir, "gone"));
        await File.WriteAllTextAsync(source, "signed");
        await File.WriteAllTextAsync(locked, "busy");
        // A's Contract row names source, while B's has a null path.
        foreach (var (n, path) in new[] { (a, source), (b, (string?)null) })
        {
            await n.SaveAsync(db => db.Companies.Add(new Company { Name = "Example Co" }));
            var co = n.CompanyId();
            await n.SaveAsync(db => db.Employees.Add(new Employee { CompanyId = co, EmployeeId = "EMP-1" }));
            var emp = n.Read(db => db.Employees.Single(e => e.CompanyId == co).Id);
            // HrDocuments belongs to the HR app; a plain table stands in for it here.
            await n.SaveAsync(db => db.Database.ExecuteSql($"""
                CREATE TABLE HrDocuments (Id INTEGER PRIMARY KEY, EmployeeId INTEGER, DocumentType TEXT, IssueDate TEXT, FilePath TEXT);
                WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 50)
                INSERT INTO HrDocuments (EmployeeId, DocumentType, IssueDate, FilePath) SELECT {emp}, 'Payslip', i, {gone} || i FROM n;
                INSERT INTO HrDocuments (EmployeeId, DocumentType, IssueDate, FilePath) VALUES ({emp}, 'Letter', '2024-03-01', {locked});
                INSERT INTO HrDocuments (EmployeeId, DocumentType, IssueDate, FilePath) VALUES ({emp}, 'Contract', '2024-03-05', {path});
                """));
        }
        // FileShare.None blocks every other reader of the locked file while A's cycle runs.
        using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None)) await CycleAsync(a);
        // With the source deleted, B's copy can only come through the hub.
        File.Delete(source);
        await CycleAsync(b);

        // The file is expected under B's storage directory, in a folder named for the table,
        // keeping its file name.
        var expected = Path.Combine(_dir, "key-b", "HrDocuments", "contract.pdf");
        Assert.Equal("signed", await File.ReadAllTextAsync(expected));
        // B's Contract row now holds that local path in place of its null.
        Assert.Equal(expected, b.Read(db => db.Database.SqlQuery<string>($"SELECT FilePath AS Value FROM HrDocuments WHERE DocumentType = 'Contract'").Single()));
    }
}
