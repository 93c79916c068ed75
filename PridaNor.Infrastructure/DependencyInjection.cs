/*
 * Registers the infrastructure layer with the dependency-injection container. It prepares the
 * local SQLite file, creating its folder and encrypting it if needed, then works out the sync,
 * integration and update addresses. It then wires up the EF Core context, repositories,
 * application services, named HTTP clients and integration-event handling. Each setting is looked
 * up in the CompanySettings table of that same database first, then in configuration, then in a
 * fixed default; ReadSettingFromDb does the lookup with raw SQL because EF is not yet available.
 * The sync client is registered only when an API key is found, and the DbContext adds the sync
 * interceptor only in that case.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Services;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Infrastructure.Persistence.Repositories;
using PridaNor.Infrastructure.Services;
using PridaNor.Shared.Constants;
using Quaverix.SyncClient;
using Quaverix.SyncClient.Interceptors;
using Quaverix.UpdateClient;
using Quaverix.AppBridge;

namespace PridaNor.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// With no localDatabasePath the file goes under the user's local application data folder; with
    /// no configuration only database values and fixed defaults are used; appDirectoryName becomes
    /// the update client's AppVariant.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, string? localDatabasePath = null, IConfiguration? configuration = null, string appDirectoryName = "desktop")
    {
        // SQLite batteries init is required before any connection is opened.
        SQLitePCL.Batteries_V2.Init();

        var databasePath = localDatabasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConstants.DatabaseFolder, AppConstants.DatabaseFileName);
        var directory = Path.GetDirectoryName(databasePath);
        // The folder must exist before the encryption step and the first connection, because both
        // work on this path.
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory!);

        // Database password, shared with the SyncClient
        var dbPassword = Quaverix.UpdateClient.DatabaseEncryption.GetPassword();

        // Encrypt any existing plaintext database before opening
        Quaverix.UpdateClient.DatabaseEncryption.EnsureEncrypted(databasePath, dbPassword);

        // The connection string is built only after EnsureEncrypted has run, so the EF context
        // always opens the encrypted form of the file.
        var encryptedConnStr = Quaverix.UpdateClient.DatabaseEncryption.BuildConnectionString(databasePath, true);

        // Register natural keys for sync upsert (prevents duplicates per company)
        Quaverix.SyncClient.NaturalKeys.NaturalKeyMap.Register("AcctDocuments", "CompanyId", "FileName", "CreatedAt");

        // Read MassSync settings from the database first, then fall back to appsettings.json,
        // then a dev default. Empty ApiKey keeps the SyncClient off for this session.
        var hubUrlFromDb = ReadSettingFromDb(databasePath, "MassSync:HubUrl");
        // These reads happen before EF or any migration runs, so on a first start or a missing
        // table they yield null and the later sources decide.
        var apiKeyFromDb = ReadSettingFromDb(databasePath, "MassSync:ApiKey");
        var hubUrl = hubUrlFromDb ?? configuration?["MassSync:HubUrl"] ?? "https://localhost:5020";
        // For example, with no database row and configuration holding only MassSync:HubUrl, hubUrl
        // takes the configured value while apiKey falls through to the final default.
        var apiKey = apiKeyFromDb ?? configuration?["MassSync:ApiKey"] ?? "";
        var syncEnabled = !string.IsNullOrEmpty(apiKey);

        // Read embedded version from VERSION file
        var appVersion = "1.0.0";
        var versionFile = Path.Combine(AppContext.BaseDirectory, "VERSION");
        // Trim drops a trailing newline from the file; without the file the version stays 1.0.0.
        // The same value goes to both the sync client and the update client.
        if (File.Exists(versionFile)) appVersion = File.ReadAllText(versionFile).Trim();

        // Register the SyncClient only when an API key is configured
        if (syncEnabled)
        {
            services.AddQuaverixSyncClient(options =>
            {
                options.HubUrl = hubUrl;
                options.ApiKey = apiKey;
                options.AppVersion = appVersion;
                // The sync client gets the same path and password as EF, so both open the same
                // encrypted file.
                options.DatabasePath = databasePath;
                options.DatabasePassword = dbPassword;
                options.SyncInterval = TimeSpan.FromMinutes(5);
                options.HeartbeatInterval = TimeSpan.FromSeconds(60);
                // The EF migration history and the sync client's own outbox and meta tables are
                // kept out of sync; names match case-insensitively.
                options.ExcludedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "__EFMigrationsHistory", "_SyncOutbox", "_SyncMeta"
                };
                // Keyed case-insensitively by table name, these list the columns to leave
                // untouched when pulling: Role on Users and IrasOrganizationId on Companies.
                options.SkipFieldsOnPull = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Users"] = new(StringComparer.OrdinalIgnoreCase) { "Role" },
                    ["Companies"] = new(StringComparer.OrdinalIgnoreCase) { "IrasOrganizationId" },
                };
            });
        }

        // This options callback runs with the scoped provider each time a context is built, not
        // once at registration.
        services.AddDbContext<PridaNorDbContext>((sp, options) =>
        {
            options.UseSqlite(encryptedConnStr);

            if (syncEnabled)
            {
                // GetService rather than GetRequiredService, so a missing registration leaves the
                // context working without the interceptor instead of throwing.
                var syncInterceptor = sp.GetService<SyncSaveChangesInterceptor>();
                if (syncInterceptor != null)
                    options.AddInterceptors(syncInterceptor);
            }
        });

        // The open generic registration serves IRepository<T> for any entity type with
        // BaseRepository<T>.
        services.AddScoped(typeof(IRepository<>), typeof(BaseRepository<>));
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IAccountRepository, AccountRepository>();
        services.AddScoped<IJournalRepository, JournalRepository>();
        services.AddScoped<IInvoiceRepository, InvoiceRepository>();
        services.AddScoped<IBankTransactionRepository, BankTransactionRepository>();

        // Everything is scoped, as is the DbContext from AddDbContext, so services and
        // repositories resolved in one scope share a single context and unit of work.
        services.AddScoped<IDateTimeProvider, DateTimeProvider>();
        services.AddScoped<ICurrentUserService, CurrentUserService>();
        services.AddScoped<IAuthenticationService, LocalAuthenticationService>();
        services.AddScoped<IClosedPeriodChecker, ClosedPeriodChecker>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IExpenseService, ExpenseService>();
        services.AddScoped<IFinancialPeriodService, FinancialPeriodService>();
        services.AddScoped<IDatabaseBackupService, DatabaseBackupService>();
        services.AddScoped<IAccountService, AccountService>();
        services.AddScoped<IJournalService, JournalService>();
        services.AddScoped<IInvoiceService, InvoiceService>();
        services.AddScoped<IBudgetService, BudgetService>();
        services.AddScoped<IContactService, ContactService>();
        services.AddScoped<IRecurringTransactionService, RecurringTransactionService>();
        services.AddScoped<IImportExportService, ImportExportService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEmployeeService, EmployeeService>();

        // Server addresses (FreshBooks, Wise, the update server), read like MassSync's: database, then
        // configuration, then the fixed address.
        string? Address(string key) => ReadSettingFromDb(databasePath, key) ?? configuration?[key];
        var freshBooksApiUrl = Address("FreshBooks:ApiUrl") ?? "https://api.freshbooks.com";
        // Stored as a plain string under the key FreshBooks:AuthUrl; consumers resolve it by that
        // key.
        services.AddKeyedSingleton("FreshBooks:AuthUrl", Address("FreshBooks:AuthUrl") ?? "https://auth.freshbooks.com");
        var wiseApiUrl = Address("Wise:ApiUrl");

        // Register HTTP client factory for API integrations
        services.AddHttpClient("FreshBooks", client =>
        {
            // This configure action runs when the named client is created, so a malformed stored
            // address throws UriFormatException at that point, not at startup.
            client.BaseAddress = new Uri(freshBooksApiUrl);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        services.AddHttpClient("Wise", client =>
        {
            // Wise:ApiUrl, when set, is used in place of both the live and the sandbox host.
            if (wiseApiUrl is not null) client.BaseAddress = new Uri(wiseApiUrl);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        services.AddScoped<IBankService, BankService>();
        services.AddScoped<IFreshBooksService, FreshBooksService>();
        services.AddScoped<IWiseService, WiseService>();

        // Auto-updates via the update server
        services.AddQuaverixUpdateClient(options =>
        {
            // This is looked up when the update options are first built, not while services are
            // being registered.
            options.ServerBaseUrl = Address("Updates:ServerBaseUrl") ?? "https://updates.softvendor.example";
            options.CurrentVersion = appVersion;
            options.AppName = "PridaNor";
            options.AppVariant = appDirectoryName;
            options.Channel = "stable";
            options.PublicKeyPem = "";
        });

        // AppBridge integration pattern — publish outbound events, dispatch inbound ones to handlers
        services.AddAppBridge();
        // Outbound events go through IntegrationEventPublisher, and the two handlers receive
        // inbound ones.
        services.AddScoped<Quaverix.AppBridge.IIntegrationEventPublisher, IntegrationEventPublisher>();
        services.AddIntegrationEventHandler<PayrollFinalizedHandler>();
        services.AddIntegrationEventHandler<ClaimApprovedHandler>();
        // The processor only runs if the host starts its hosted services.
        services.AddHostedService<IntegrationEventProcessorService>();

        return services;
    }

    /// <summary>
    /// Raw-read a single CompanySettings value without going through EF. Returns null on
    /// any read failure, which falls through to appsettings.json.
    /// </summary>
    private static string? ReadSettingFromDb(string dbPath, string key)
    {
        // Opening a SQLite connection on a missing path would create an empty file, so a missing
        // file returns null straight away.
        if (!File.Exists(dbPath)) return null;
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(
                Quaverix.UpdateClient.DatabaseEncryption.BuildConnectionString(dbPath, true));
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The key is passed as a parameter. LIMIT 1 means that if a key is stored twice,
            // whichever row SQLite returns first wins.
            cmd.CommandText = "SELECT Value FROM CompanySettings WHERE Key = @key LIMIT 1";
            cmd.Parameters.AddWithValue("@key", key);
            // ExecuteScalar yields null when no row matches, and the as-cast turns DBNull or a
            // non-text value into null as well.
            return cmd.ExecuteScalar() as string;
        }
        catch
        {
            // Any failure, such as a missing CompanySettings table or a connection that cannot
            // open, becomes null so the caller falls back to configuration.
            return null;
        }
    }
}
