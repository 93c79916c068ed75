/*
 * Brings a SQLite database up to the current schema and fills it with one company's default data.
 * SeedAsync first handles a database that already has application tables but no usable migration
 * history: it records the initial migration as applied and creates the integration events table
 * directly, then runs MigrateAsync. After that it seeds a company, its settings, a chart of
 * accounts, tax codes, expense categories and a current fiscal year with monthly periods, and
 * links the first user to that company. Each seed group is added only when its table is empty, so
 * running it again leaves filled tables untouched. All seeded rows take company.Id, so the company
 * is saved before anything else is built.
 */
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace PridaNor.Infrastructure.Persistence.Seed;

public static class DatabaseSeeder
{
    /// <summary>
    /// Written into the history table so MigrateAsync treats the initial migration as already
    /// applied on a database whose tables exist. It has to equal that migration's id exactly, or
    /// the migration would still count as pending and would try to create tables that are already
    /// there.
    /// </summary>
    private const string InitialMigrationId = "20260409070812_InitialCreate";
    /// <summary>
    /// Stored only in the ProductVersion column of the history row inserted below.
    /// </summary>
    private const string InitialMigrationProductVersion = "10.0.3";

    /// <summary>
    /// The order of steps matters: the schema repair runs before MigrateAsync, and MigrateAsync
    /// runs before any entity query. An exception from any step propagates to the caller, and
    /// entities added before a failing save stay tracked in the context.
    /// </summary>
    public static async Task SeedAsync(PridaNorDbContext context)
    {
        // Create database if it doesn't exist, then ensure migration history is correct.
        // This handles databases created by EnsureCreated() or by migrations that
        // subsequently dropped the __EFMigrationsHistory table (e.g. old dev resets).
        if (await context.Database.GetService<IRelationalDatabaseCreator>().ExistsAsync())
        {
            // Uses the context's own connection, so the raw commands hit the same SQLite database
            // that EF targets.
            var conn = context.Database.GetDbConnection();
            // Records whether this method opened the connection, so the finally block closes it
            // only in that case and leaves a caller's open connection as it was.
            var opened = conn.State != System.Data.ConnectionState.Open;
            if (opened) await conn.OpenAsync();
            try
            {
                // __EFMigrationsHistory is only meaningful if the real tables exist.
                // A database created by a bootstrap step without migrations has no
                // Companies table — treat that as non-existent and let Migrate() run.
                using var tableCheck = conn.CreateCommand();
                // Reads SQLite's catalog, which ties this repair path to SQLite. The Companies
                // table marks an application schema: a count of 0 means the file exists but holds
                // no such tables, so the repair is skipped and MigrateAsync builds everything.
                tableCheck.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Companies'";
                // The scalar comes back boxed, and Convert.ToInt64 turns it into a number whatever
                // integer type the provider boxes.
                var userTablesExist = Convert.ToInt64(await tableCheck.ExecuteScalarAsync()) > 0;

                if (userTablesExist)
                {
                    // IF NOT EXISTS keeps an existing history table. The columns and key match
                    // EF's default history layout, so MigrateAsync can read the rows written here.
                    using var createCmd = conn.CreateCommand();
                    createCmd.CommandText = """
                        CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                            "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                            "ProductVersion" TEXT NOT NULL
                        );
                        """;
                    await createCmd.ExecuteNonQueryAsync();

                    using var insertCmd = conn.CreateCommand();
                    // MigrationId is the primary key, so INSERT OR IGNORE skips the row on a
                    // second run instead of failing. Both values are interpolated from the two
                    // constants above.
                    insertCmd.CommandText = $"""
                        INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                        VALUES ('{InitialMigrationId}', '{InitialMigrationProductVersion}');
                        """;
                    await insertCmd.ExecuteNonQueryAsync();

                    // Once the initial migration is marked applied, MigrateAsync skips its steps,
                    // and this table and its (TargetApp, Status) index are created here instead.
                    // IF NOT EXISTS leaves an existing table or index as it is, and the column
                    // defaults let an insert omit most columns.
                    using var integrationEventsCmd = conn.CreateCommand();
                    integrationEventsCmd.CommandText = """
                        CREATE TABLE IF NOT EXISTS "_IntegrationEvents" (
                            "Id" INTEGER NOT NULL CONSTRAINT "PK__IntegrationEvents" PRIMARY KEY AUTOINCREMENT,
                            "CompanyId" INTEGER NOT NULL,
                            "EventType" TEXT NOT NULL DEFAULT '',
                            "SourceApp" TEXT NOT NULL DEFAULT '',
                            "TargetApp" TEXT NOT NULL DEFAULT '',
                            "Payload" TEXT NOT NULL DEFAULT '{}',
                            "Status" TEXT NOT NULL DEFAULT 'Pending',
                            "ErrorMessage" TEXT NULL,
                            "RetryCount" INTEGER NOT NULL DEFAULT 0,
                            "CreatedAt" TEXT NOT NULL DEFAULT '0001-01-01T00:00:00',
                            "ProcessedAt" TEXT NULL,
                            "CorrelationId" TEXT NULL
                        );
                        CREATE INDEX IF NOT EXISTS "IX__IntegrationEvents_TargetApp_Status"
                            ON "_IntegrationEvents" ("TargetApp", "Status");
                        """;
                    await integrationEventsCmd.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                // Restores the connection to its state before this method, even when one of the
                // commands throws.
                if (opened) await conn.CloseAsync();
            }
        }

        // Creates the database if needed and applies every pending migration. On a repaired
        // database it starts after the initial migration; on one without a Companies table it runs
        // from the start.
        await context.Database.MigrateAsync();

        // Seed Company
        var company = await context.Companies.IgnoreQueryFilters().FirstOrDefaultAsync();
        if (company is null)
        {
            company = new Company { Name = "My Company Pte Ltd" };
            context.Companies.Add(company);
            // Saved at once so the database assigns company.Id before the dependent rows copy it.
            await context.SaveChangesAsync();
        }

        // Seed CompanySetting
        if (!await context.CompanySettings.IgnoreQueryFilters().AnyAsync())
        {
            // The values are strings; "GstRegistered" is stored as "false" and the fiscal year
            // start month as "1". Both "BaseCurrency" and "Accounting:BaseCurrency" are seeded
            // with the same default currency.
            var settings = new List<CompanySetting>
            {
                new() { Key = "GstRegistered", Value = "false", CompanyId = company.Id },
                new() { Key = "GstFilingFrequency", Value = "Quarterly", CompanyId = company.Id },
                new() { Key = "BaseCurrency", Value = AccountingConstants.DefaultCurrency, CompanyId = company.Id },
                new() { Key = "Gst:RegistrationNumber", Value = "", CompanyId = company.Id },
                new() { Key = "Accounting:FiscalYearStartMonth", Value = "1", CompanyId = company.Id },
                new() { Key = "Accounting:BaseCurrency", Value = AccountingConstants.DefaultCurrency, CompanyId = company.Id }
            };
            // Added but not saved here; the SaveChangesAsync after the fiscal year block, or the
            // one inside it, writes these rows.
            context.CompanySettings.AddRange(settings);
        }

        // Seed Accounts
        if (!await context.Accounts.IgnoreQueryFilters().AnyAsync())
        {
            // Each group is checked on its own. A table holding even one row is left alone, so a
            // partly seeded database is not topped up.
            var accounts = GetDefaultChartOfAccounts(company.Id);
            context.Accounts.AddRange(accounts);
        }

        // Seed TaxCodes
        if (!await context.TaxCodes.IgnoreQueryFilters().AnyAsync())
        {
            // SR, TX, BL and NR take their rate from GstConstants.CurrentGstRate, while "9%" in
            // their names is fixed text, so changing the constant leaves the names unchanged. BL
            // is the only code seeded with IsActive = false.
            var taxCodes = new List<TaxCode>
            {
                new() { Code = "SR", Name = "Standard Rated (9%)", Rate = GstConstants.CurrentGstRate, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.StandardRated, CompanyId = company.Id },
                new() { Code = "ZR", Name = "Zero Rated (0%)", Rate = 0m, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.ZeroRated, CompanyId = company.Id },
                new() { Code = "ES", Name = "Exempt Supply", Rate = 0m, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.Exempt, CompanyId = company.Id },
                new() { Code = "OS", Name = "Out of Scope", Rate = 0m, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.OutOfScope, CompanyId = company.Id },
                new() { Code = "TX", Name = "Taxable Purchases (9%)", Rate = GstConstants.CurrentGstRate, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.StandardRated, CompanyId = company.Id },
                new() { Code = "BL", Name = "Blocked Input Tax", Rate = GstConstants.CurrentGstRate, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.StandardRated, IsActive = false, CompanyId = company.Id },
                new() { Code = "OP", Name = "Out-of-Scope Purchases", Rate = 0m, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.OutOfScope, CompanyId = company.Id },
                new() { Code = "NR", Name = "Non-Resident (9%)", Rate = GstConstants.CurrentGstRate, TaxType = Domain.Enums.TaxType.Both, GstType = GstType.NonResident, CompanyId = company.Id }
            };
            context.TaxCodes.AddRange(taxCodes);
        }

        // Seed ExpenseCategories
        if (!await context.ExpenseCategories.IgnoreQueryFilters().AnyAsync())
        {
            var categories = new List<ExpenseCategory>
            {
                new() { Name = "Office Supplies", CompanyId = company.Id },
                new() { Name = "Travel", CompanyId = company.Id },
                new() { Name = "Meals & Entertainment", CompanyId = company.Id },
                new() { Name = "Professional Services", CompanyId = company.Id },
                new() { Name = "Rent", CompanyId = company.Id },
                new() { Name = "Utilities", CompanyId = company.Id },
                new() { Name = "Insurance", CompanyId = company.Id },
                new() { Name = "Marketing & Advertising", CompanyId = company.Id },
                new() { Name = "Software & IT", CompanyId = company.Id },
                new() { Name = "Transport", CompanyId = company.Id },
                new() { Name = "Telecommunications", CompanyId = company.Id },
                new() { Name = "Bank Charges", CompanyId = company.Id },
                new() { Name = "Depreciation", CompanyId = company.Id },
                new() { Name = "Training & Development", CompanyId = company.Id },
                new() { Name = "Miscellaneous", CompanyId = company.Id }
            };
            context.ExpenseCategories.AddRange(categories);
        }

        // Seed FiscalYear
        if (!await context.FiscalYears.IgnoreQueryFilters().AnyAsync())
        {
            // The fiscal year is the current UTC calendar year, running from 1 January to 31
            // December, with both bounds at midnight UTC.
            var year = DateTime.UtcNow.Year;
            var fiscalYear = new FiscalYear
            {
                Name = $"FY {year}",
                StartDate = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                EndDate = new DateTime(year, 12, 31, 0, 0, 0, DateTimeKind.Utc),
                IsCurrent = true,
                CompanyId = company.Id
            };
            context.FiscalYears.Add(fiscalYear);
            // Saved before the periods are built so that fiscalYear.Id is generated. This save
            // also writes any settings, accounts, tax codes and categories added above.
            await context.SaveChangesAsync();

            // Builds one period per calendar month, numbered 1 to 12 in PeriodNumber.
            for (var m = 1; m <= 12; m++)
            {
                var start = new DateTime(year, m, 1, 0, 0, 0, DateTimeKind.Utc);
                // The last day comes from going to the first of the next month and stepping back a
                // day. For m = 2 in a leap year, start is 1 February, AddMonths(1) gives 1 March,
                // and subtracting a day gives 29 February. For m = 12, the result rolls into the
                // next year and back to 31 December.
                var end = start.AddMonths(1).AddDays(-1);
                context.FiscalPeriods.Add(new FiscalPeriod
                {
                    FiscalYearId = fiscalYear.Id,
                    Name = start.ToString("MMM yyyy"),
                    PeriodNumber = m,
                    StartDate = start,
                    EndDate = end,
                    Status = FiscalPeriodStatus.Open,
                    CompanyId = company.Id
                });
            }
        }

        // Writes everything added since the last save. If every group was already present, nothing
        // is pending and no rows change.
        await context.SaveChangesAsync();

        // Seed User junction
        var firstUser = await context.Users.FirstOrDefaultAsync();
        if (firstUser is not null)
        {
            // Checks the exact user and company pair, so a rerun does not add a second mapping for
            // the same user.
            var existingMapping = await context.UserCompanies.AnyAsync(uc => uc.UserId == firstUser.Id && uc.CompanyId == company.Id);
            if (!existingMapping)
            {
                // The mapping is marked IsDefault and saved on its own, since everything else was
                // already written above.
                context.UserCompanies.Add(new UserCompany
                {
                    UserId = firstUser.Id,
                    CompanyId = company.Id,
                    IsDefault = true
                });
                await context.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Builds new Account objects on each call, all tied to companyId. The first digit of each code
    /// follows its type: 1 for assets, 2 for liabilities, 3 for equity, 4 for revenue and 5 for
    /// expenses. IsSystemAccount is set only on the core accounts; the rest keep the entity's
    /// default.
    /// </summary>
    private static List<Account> GetDefaultChartOfAccounts(int companyId) =>
    [
        // Assets
        new() { Code = "1000", Name = "Cash on Hand", AccountType = AccountType.Asset, AccountSubType = AccountSubType.Cash, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "1010", Name = "Petty Cash", AccountType = AccountType.Asset, AccountSubType = AccountSubType.Cash, CompanyId = companyId },
        new() { Code = "1100", Name = "Bank Account", AccountType = AccountType.Asset, AccountSubType = AccountSubType.Cash, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "1200", Name = "Accounts Receivable", AccountType = AccountType.Asset, AccountSubType = AccountSubType.CurrentAsset, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "1300", Name = "Inventory", AccountType = AccountType.Asset, AccountSubType = AccountSubType.CurrentAsset, CompanyId = companyId },
        new() { Code = "1400", Name = "Prepaid Expenses", AccountType = AccountType.Asset, AccountSubType = AccountSubType.CurrentAsset, CompanyId = companyId },
        new() { Code = "1500", Name = "GST Receivable (Input Tax)", AccountType = AccountType.Asset, AccountSubType = AccountSubType.CurrentAsset, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "1600", Name = "Fixed Assets", AccountType = AccountType.Asset, AccountSubType = AccountSubType.FixedAsset, CompanyId = companyId },
        new() { Code = "1610", Name = "Office Equipment", AccountType = AccountType.Asset, AccountSubType = AccountSubType.FixedAsset, CompanyId = companyId },
        new() { Code = "1620", Name = "Computer Equipment", AccountType = AccountType.Asset, AccountSubType = AccountSubType.FixedAsset, CompanyId = companyId },
        new() { Code = "1700", Name = "Accumulated Depreciation", AccountType = AccountType.Asset, AccountSubType = AccountSubType.FixedAsset, CompanyId = companyId },

        // Liabilities
        new() { Code = "2000", Name = "Accounts Payable", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "2100", Name = "GST Payable (Output Tax)", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "2200", Name = "Accrued Expenses", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, CompanyId = companyId },
        new() { Code = "2300", Name = "Income Tax Payable", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, CompanyId = companyId },
        new() { Code = "2400", Name = "Salaries Payable", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, CompanyId = companyId },
        new() { Code = "2500", Name = "Short-Term Loans", AccountType = AccountType.Liability, AccountSubType = AccountSubType.CurrentLiability, CompanyId = companyId },
        new() { Code = "2600", Name = "Long-Term Loans", AccountType = AccountType.Liability, AccountSubType = AccountSubType.NonCurrentLiability, CompanyId = companyId },

        // Equity
        new() { Code = "3000", Name = "Owner's Equity", AccountType = AccountType.Equity, AccountSubType = AccountSubType.ShareCapital, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "3100", Name = "Retained Earnings", AccountType = AccountType.Equity, AccountSubType = AccountSubType.RetainedEarnings, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "3200", Name = "Owner's Drawings", AccountType = AccountType.Equity, AccountSubType = AccountSubType.ShareCapital, CompanyId = companyId },

        // Revenue
        new() { Code = "4000", Name = "Sales Revenue", AccountType = AccountType.Revenue, AccountSubType = AccountSubType.Revenue, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "4100", Name = "Service Revenue", AccountType = AccountType.Revenue, AccountSubType = AccountSubType.Revenue, CompanyId = companyId },
        new() { Code = "4200", Name = "Interest Income", AccountType = AccountType.Revenue, AccountSubType = AccountSubType.OtherRevenue, CompanyId = companyId },
        new() { Code = "4300", Name = "Other Income", AccountType = AccountType.Revenue, AccountSubType = AccountSubType.OtherRevenue, CompanyId = companyId },

        // Expenses
        new() { Code = "5000", Name = "Cost of Goods Sold", AccountType = AccountType.Expense, AccountSubType = AccountSubType.CostOfGoodsSold, IsSystemAccount = true, CompanyId = companyId },
        new() { Code = "5100", Name = "Salaries & Wages", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5110", Name = "CPF Contributions", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5200", Name = "Rent Expense", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5300", Name = "Utilities", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5400", Name = "Office Supplies", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5500", Name = "Professional Fees", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5600", Name = "Insurance", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5700", Name = "Depreciation Expense", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5800", Name = "Bank Charges", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5810", Name = "Travel Expense", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5820", Name = "Marketing & Advertising", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5830", Name = "Entertainment", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5840", Name = "Telecommunications", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5850", Name = "Software & IT", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5860", Name = "Training & Development", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OperatingExpense, CompanyId = companyId },
        new() { Code = "5900", Name = "Income Tax Expense", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OtherExpense, CompanyId = companyId },
        new() { Code = "5990", Name = "Miscellaneous Expense", AccountType = AccountType.Expense, AccountSubType = AccountSubType.OtherExpense, CompanyId = companyId },
    ];
}
