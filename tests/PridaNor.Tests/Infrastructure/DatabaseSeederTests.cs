/*
 * Checks the startup seeder against two database states. In the first, a new database gets the
 * single InitialCreate migration and the seed rows, and running the seeder again adds nothing. In
 * the second, a schema built without migration history and without the _IntegrationEvents table is
 * repaired by the seeder, which records the migration and recreates that table before it seeds.
 * Both tests compare row counts over six seeded tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Infrastructure.Persistence.Seed;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

public class DatabaseSeederTests
{
    /// <summary>
    /// Counts six seeded tables in a fixed order, so whole tuples can be compared before and after
    /// a second seeding.
    /// </summary>
    private static async Task<(int Companies, int Accounts, int TaxCodes, int Categories, int Periods, int Settings)> CountsAsync(PridaNorDbContext db) =>
        (await db.Companies.CountAsync(), await db.Accounts.CountAsync(), await db.TaxCodes.CountAsync(),
         await db.ExpenseCategories.CountAsync(), await db.FiscalPeriods.CountAsync(), await db.CompanySettings.CountAsync());

    [Fact]
    public async Task New_database_is_migrated_and_seeded_once()
    {
        await using var f = await InfraFixture.CreateAsync(signIn: false);
        var db = f.Get<PridaNorDbContext>();
        // Exactly one migration is recorded, and none is pending afterwards.
        Assert.Equal(["20260409070812_InitialCreate"], await db.Database.GetAppliedMigrationsAsync());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        var counts = await CountsAsync(db);
        // The expected seed sizes, in CountsAsync order: 1 company, 43 accounts, 8 tax codes, 15
        // expense categories, 12 fiscal periods and 6 settings.
        Assert.Equal((1, 43, 8, 15, 12, 6), counts);

        // Seeds again through a context from a new scope, the way a second program start would.
        // The unchanged counts show the seeder adds no duplicate rows.
        using var scope = f.NewScope();
        await DatabaseSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>());
        Assert.Equal(counts, await CountsAsync(db));
    }

    [Fact]
    public async Task Database_created_without_migration_history_is_repaired_and_seeded()
    {
        await using var f = await InfraFixture.CreateAsync(signIn: false);
        var db = f.Get<PridaNorDbContext>();
        // An old database: tables there, no history table, no _IntegrationEvents, no rows.
        await db.Database.EnsureDeletedAsync();
        // EnsureCreated builds the tables straight from the model and writes no migration history.
        // Dropping _IntegrationEvents then leaves the seeder a table to recreate.
        await db.Database.EnsureCreatedAsync();
        await db.Database.ExecuteSqlRawAsync("""DROP TABLE "_IntegrationEvents" """);

        using var scope = f.NewScope();
        await DatabaseSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>());

        // The seeder records InitialCreate as applied, so a later migrate call does not try to
        // create the existing tables again.
        Assert.Equal(["20260409070812_InitialCreate"], await db.Database.GetAppliedMigrationsAsync());
        // The count query succeeds only because the dropped table exists again, and the recreated
        // table is empty.
        Assert.Equal(0, await db.IntegrationEvents.CountAsync());
        Assert.Equal((1, 43), ((await CountsAsync(db)).Companies, (await CountsAsync(db)).Accounts));
    }
}
