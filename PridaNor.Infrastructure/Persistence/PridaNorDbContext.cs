/*
 * Maps the app's entities onto SQLite and scopes reads to the current user's company. The
 * CompanyId from the injected user service feeds the query filters built in OnModelCreating, and
 * EF reads it per context instance each time a query runs; several entities also hide soft-deleted
 * rows. Before handing changes to EF, SaveChangesAsync stamps audit times, turns deletes of
 * soft-deletable entities into updates, then fills in the tenant on new rows. With no user
 * service, or no CompanyId, filtering and stamping are both off.
 */
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Interfaces;
using Quaverix.AppBridge;

namespace PridaNor.Infrastructure.Persistence;

public class PridaNorDbContext(
    DbContextOptions<PridaNorDbContext> options,
    ICurrentUserService? currentUser) : DbContext(options)
{
    private readonly ICurrentUserService? _currentUser = currentUser;

    /// <summary>
    /// Used by the design-time factory; with no user service, queries see every company's rows and
    /// saves stamp no tenant.
    /// </summary>
    public PridaNorDbContext(DbContextOptions<PridaNorDbContext> options)
        : this(options, null)
    {
    }

    /// <summary>
    /// Read by the query filters each time a query runs, not fixed when the model is built; null
    /// lets every filter pass rows of any company.
    /// </summary>
    private int? TenantId => _currentUser?.CompanyId;

    public DbSet<User> Users => Set<User>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<UserCompany> UserCompanies => Set<UserCompany>();
    public DbSet<CompanySetting> CompanySettings => Set<CompanySetting>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalEntryLine> JournalEntryLines => Set<JournalEntryLine>();
    public DbSet<Contact> Contacts => Set<Contact>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    public DbSet<TaxCode> TaxCodes => Set<TaxCode>();
    public DbSet<GstReturn> GstReturns => Set<GstReturn>();
    public DbSet<FiscalYear> FiscalYears => Set<FiscalYear>();
    public DbSet<FiscalPeriod> FiscalPeriods => Set<FiscalPeriod>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<RecurringTransaction> RecurringTransactions => Set<RecurringTransaction>();
    public DbSet<Document> AcctDocuments => Set<Document>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<Employee> Employees => Set<Employee>();

    // Sync log + the shared cross-app spoke event queue.
    public DbSet<IntegrationSyncLog> IntegrationSyncLogs => Set<IntegrationSyncLog>();
    public DbSet<IntegrationEvent> IntegrationEvents => Set<IntegrationEvent>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs first, so the filters and mappings set below win over any the configuration classes
        // give the same entities.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(PridaNorDbContext).Assembly);

        // These six also hide soft-deleted rows: with TenantId 5, a row with CompanyId 5 and
        // IsDeleted false is returned, while CompanyId 6 or IsDeleted true is not.
        modelBuilder.Entity<Account>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        modelBuilder.Entity<JournalEntry>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        modelBuilder.Entity<Contact>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        modelBuilder.Entity<Invoice>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        modelBuilder.Entity<Expense>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        modelBuilder.Entity<Employee>().HasQueryFilter(e => !e.IsDeleted && (TenantId == null || e.CompanyId == TenantId));
        // From here on only the tenant is checked, so these filters leave deleted rows visible;
        // Users, Companies, UserCompanies, JournalEntryLines and InvoiceLines get no filter in
        // this method.
        modelBuilder.Entity<CompanySetting>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<Notification>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<Payment>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<BankAccount>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<BankTransaction>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<TaxCode>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<GstReturn>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<FiscalYear>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<FiscalPeriod>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<ExpenseCategory>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<RecurringTransaction>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<Document>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<Budget>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        modelBuilder.Entity<IntegrationSyncLog>().HasQueryFilter(e => TenantId == null || e.CompanyId == TenantId);
        // The sync natural keys (NaturalKeyMap) name the employee code column EmployeeCode.
        modelBuilder.Entity<Employee>().Property(e => e.EmployeeId).HasColumnName("EmployeeCode");

        // Shared spoke integration-event queue (Quaverix.AppBridge.IntegrationEvent)
        // in the _-prefixed table, company-scoped like IntegrationSyncLog.
        modelBuilder.Entity<IntegrationEvent>(e =>
        {
            e.ToTable("_IntegrationEvents");
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.TargetApp, x.Status });
            // Scoped by company like the sync log, so each tenant sees only its own events.
            e.HasQueryFilter(x => TenantId == null || x.CompanyId == TenantId);
        });

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Rewrites tracked changes in a fixed order before saving: audit times, then soft deletes,
    /// then tenant stamping; doing soft deletes first would give those rows a new UpdatedAt.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Added entries get both timestamps from separate clock reads, so CreatedAt and UpdatedAt
        // can differ slightly; deleted and unchanged entries are left alone.
        foreach (var entry in ChangeTracker.Entries<IAuditableEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Modified:
                    entry.Entity.UpdatedAt = DateTime.UtcNow;
                    break;
                case EntityState.Added:
                    entry.Entity.CreatedAt = DateTime.UtcNow;
                    entry.Entity.UpdatedAt = DateTime.UtcNow;
                    break;
            }
        }
        // Runs after the audit loop, so a soft-deleted row gets DeletedAt but keeps its old
        // UpdatedAt.
        foreach (var entry in ChangeTracker.Entries<ISoftDeletable>().Where(e => e.State == EntityState.Deleted))
        {
            // Switching to Modified makes EF send an UPDATE instead of a DELETE, so the row stays
            // and the filters that check IsDeleted hide it.
            entry.State = EntityState.Modified;
            entry.Entity.IsDeleted = true;
            entry.Entity.DeletedAt = DateTime.UtcNow;
        }

        // Stamp the current tenant on newly added company-scoped entities.
        if (_currentUser?.CompanyId is int tenantId)
        {
            // A CompanyId of 0 is taken to mean unset; any other value set by the caller is kept.
            // MassSync's settings keep 0: they belong to this machine, and 0 keeps them out of the sync.
            foreach (var entry in ChangeTracker.Entries<ICompanyEntity>().Where(e => e.State == EntityState.Added && e.Entity.CompanyId == 0
                && !(e.Entity is CompanySetting s && s.Key.StartsWith("MassSync:"))))
            {
                // With tenant 7, an added company-scoped entity still at CompanyId 0 is saved with
                // 7, unless its CompanyId property is already flagged as modified.
                if (!entry.Property(e => e.CompanyId).IsModified)
                    entry.Entity.CompanyId = tenantId;
            }
        }

        // Only this overload runs the steps above; the synchronous SaveChanges goes straight to
        // EF.
        return base.SaveChangesAsync(cancellationToken);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Runs for every instance, including ones built with preset options, and points migrations
        // at this assembly.
        optionsBuilder.UseSqlite(b => b.MigrationsAssembly(typeof(PridaNorDbContext).Assembly.FullName));
        base.OnConfiguring(optionsBuilder);
    }
}
