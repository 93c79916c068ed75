using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Infrastructure.Persistence.Seed;

namespace PridaNor.Tests.Infrastructure;

/// <summary>
/// AddApplication + AddInfrastructure on a temp database, seeded by DatabaseSeeder, with one user
/// registered (and so signed in to the seeded company). Services is a scope of that signed-in
/// user; NewScope gives further scopes that see the same session, as the app's scopes do.
/// </summary>
public sealed class InfraFixture : IAsyncDisposable
{
    public const string UserEmail = "owner@example.com", UserPin = "1234";

    private InfraFixture(string dir, ServiceProvider root)
    {
        Dir = dir;
        Root = root;
        Scope = root.CreateScope();
    }

    public string Dir { get; }
    public string DbPath => Path.Combine(Dir, "test.db");
    public ServiceProvider Root { get; }
    public IServiceScope Scope { get; }
    public IServiceProvider Services => Scope.ServiceProvider;
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
    public IServiceScope NewScope() => Root.CreateScope();

    /// <param name="signIn">false leaves the database seeded with no user.</param>
    /// <param name="configure">runs after AddInfrastructure, e.g. to swap an HTTP handler.</param>
    /// <param name="configuration">the program's configuration, e.g. server addresses.</param>
    public static async Task<InfraFixture> CreateAsync(bool signIn = true, Action<IServiceCollection>? configure = null, IConfiguration? configuration = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "pridanor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var services = new ServiceCollection().AddLogging().AddApplication();
        services.AddInfrastructure(Path.Combine(dir, "test.db"), configuration);
        services.AddSingleton<ISessionStore, MemorySessionStore>();
        configure?.Invoke(services);
        var fixture = new InfraFixture(dir, services.BuildServiceProvider());
        await DatabaseSeeder.SeedAsync(fixture.Get<PridaNorDbContext>());
        if (signIn)
        {
            var registered = await fixture.Get<IAuthenticationService>().RegisterAsync(UserEmail, "+6590000000", UserPin, "Test Owner");
            if (!registered.IsSuccess) throw new InvalidOperationException(registered.Error);
        }
        return fixture;
    }

    /// <summary>A date in the seeded fiscal year (the current UTC year).</summary>
    public static DateTime Day(int month, int day) => new(DateTime.UtcNow.Year, month, day);

    public async Task<int> AccountIdAsync(string code) => (await Get<IAccountRepository>().GetByCodeAsync(code))!.Id;

    public static JournalEntryLineDto Dr(int accountId, decimal amount, int? taxCodeId = null, decimal gst = 0) => new(0, accountId, null, null, amount, 0, taxCodeId, gst);
    public static JournalEntryLineDto Cr(int accountId, decimal amount, int? taxCodeId = null, decimal gst = 0) => new(0, accountId, null, null, 0, amount, taxCodeId, gst);

    /// <summary>Creates and posts a journal entry through IJournalService; returns its id.</summary>
    public async Task<int> PostEntryAsync(DateTime date, params JournalEntryLineDto[] lines)
    {
        var journal = Get<IJournalService>();
        var created = await journal.CreateEntryAsync(new JournalEntryDto(0, "", date, "Test entry", null, JournalEntryStatus.Draft, false, lines));
        if (!created.IsSuccess) throw new InvalidOperationException(created.Error);
        var posted = await journal.PostEntryAsync(created.Value!.Id);
        if (posted.IsFailure) throw new InvalidOperationException(posted.Error);
        return created.Value.Id;
    }

    public async ValueTask DisposeAsync()
    {
        Scope.Dispose();
        await Root.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// In-memory session for tests; the desktop's SessionStore keeps it in a file under the
    /// user's data folder.
    /// </summary>
    private sealed class MemorySessionStore : ISessionStore
    {
        public int? UserId { get; private set; }
        public int? CompanyId { get; private set; }
        public string? CompanyName { get; private set; }
        public string? Email { get; private set; }
        public string? Role { get; private set; }
        public bool IsAuthenticated => UserId.HasValue;
        public bool HasPendingSharedSession => false;
        public string? PendingEmail => null;

        public void SetSession(int userId, string email, string? role, int? companyId, string? companyName)
            => (UserId, Email, Role, CompanyId, CompanyName) = (userId, email, role, companyId, companyName);

        public void SetCompany(int companyId, string companyName) => (CompanyId, CompanyName) = (companyId, companyName);

        public void Clear() => (UserId, Email, Role, CompanyId, CompanyName) = (null, null, null, null, null);
    }
}
