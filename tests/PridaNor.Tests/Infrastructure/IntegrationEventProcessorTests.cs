/*
 * Checks the hosted IntegrationEventProcessorService as AddInfrastructure registers it. Rows are
 * written into _IntegrationEvents from their own scopes, and then ProcessPendingAsync is called
 * directly, twice, instead of waiting for the background loop. The first test shows that a
 * ClaimApproved event for PridaNor becomes one reimbursable expense and is marked Processed, while
 * an event for another app stays Pending. The second test shows that a null payload, an unknown
 * event type and invalid JSON each end Failed, after one attempt, with their reason.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Infrastructure.Services;
using Quaverix.AppBridge;
using Quaverix.AppBridge.Payloads;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

/// <summary>Inbound _IntegrationEvents dispatched by the processor that AddInfrastructure registers.</summary>
public class IntegrationEventProcessorTests
{
    /// <summary>
    /// Takes the processor instance out of the root provider's hosted services. Single fails if it
    /// is not registered exactly once.
    /// </summary>
    private static IntegrationEventProcessorService Processor(InfraFixture f) =>
        f.Root.GetServices<IHostedService>().OfType<IntegrationEventProcessorService>().Single();

    /// <summary>
    /// Each insert uses its own scope and saves at once, so the processor, which reads in its own
    /// scope, sees the row. The generated Id is returned for the later lookups.
    /// </summary>
    private static async Task<int> InsertAsync(InfraFixture f, string eventType, string targetApp, string payload)
    {
        using var scope = f.NewScope();
        var db = scope.ServiceProvider.GetRequiredService<PridaNorDbContext>();
        var evt = new IntegrationEvent { CompanyId = (await db.Companies.FirstAsync()).Id, EventType = eventType, SourceApp = "HrApp", TargetApp = targetApp, Payload = payload, CreatedAt = DateTime.UtcNow, CorrelationId = Guid.NewGuid().ToString() };
        db.IntegrationEvents.Add(evt);
        await db.SaveChangesAsync();
        return evt.Id;
    }

    /// <summary>
    /// Reads without tracking from a new scope, so the status the processor wrote is loaded from
    /// the database rather than from a cached entity.
    /// </summary>
    private static async Task<IntegrationEvent> RowAsync(InfraFixture f, int id)
    {
        using var scope = f.NewScope();
        return await scope.ServiceProvider.GetRequiredService<PridaNorDbContext>().IntegrationEvents.AsNoTracking().SingleAsync(e => e.Id == id);
    }

    [Fact]
    public async Task Claim_event_for_this_app_is_booked_once_and_marked_processed_while_other_apps_events_stay_pending()
    {
        await using var f = await InfraFixture.CreateAsync(signIn: false);
        var payload = JsonSerializer.Serialize(new ClaimApprovedPayload { ClaimNumber = "CL-7", EmployeeName = "Tan Mei", TotalAmount = 84.50m, ClaimDate = new DateTime(2026, 3, 2) });
        var id = await InsertAsync(f, "ClaimApproved", "PridaNor", payload);
        var otherAppsId = await InsertAsync(f, "ClaimApproved", "OtherApp", payload);

        // ProcessPendingAsync returns how many events were applied. The second call returns 0,
        // because the processed row is no longer pending and the row for OtherApp is never taken
        // up.
        Assert.Equal(1, await Processor(f).ProcessPendingAsync());
        Assert.Equal(0, await Processor(f).ProcessPendingAsync());

        var expense = Assert.Single(await f.Get<PridaNorDbContext>().Expenses.AsNoTracking().ToListAsync());
        Assert.Equal((84.50m, new DateTime(2026, 3, 2), true), (expense.Amount, expense.Date, expense.IsReimbursable));
        // The expense description is built from the employee name and the claim number in the
        // payload.
        Assert.Equal("Employee claim: Tan Mei - CL-7", expense.Description);
        var row = await RowAsync(f, id);
        // A successful event gets status Processed, no error message, and a ProcessedAt time.
        Assert.Equal(("Processed", null, true), (row.Status, row.ErrorMessage, row.ProcessedAt.HasValue));
        Assert.Equal("Pending", (await RowAsync(f, otherAppsId)).Status);
    }

    [Fact]
    public async Task Event_not_applied_throwing_or_without_handler_is_marked_failed_with_the_reason_and_not_retried()
    {
        await using var f = await InfraFixture.CreateAsync(signIn: false);
        // The payload "null" deserializes to no object, so the handler has nothing to apply.
        var notApplied = await InsertAsync(f, "ClaimApproved", "PridaNor", "null");
        var unknown = await InsertAsync(f, "LeaveApproved", "PridaNor", "{}");
        var throwing = await InsertAsync(f, "PayrollFinalized", "PridaNor", "{not json");

        // None of the three events applies, so both passes return 0.
        Assert.Equal(0, await Processor(f).ProcessPendingAsync());
        Assert.Equal(0, await Processor(f).ProcessPendingAsync());

        foreach (var (id, reason) in new[] { (notApplied, "did not apply"), (unknown, "No handler"), (throwing, "invalid") })
        {
            var row = await RowAsync(f, id);
            // RetryCount stays at 1 after the second pass, because a Failed row is not picked up
            // again.
            Assert.Equal(("Failed", 1), (row.Status, row.RetryCount));
            Assert.Contains(reason, row.ErrorMessage);
        }
        // The failed events left no journal entries behind.
        Assert.Empty(await f.Get<PridaNorDbContext>().JournalEntries.AsNoTracking().ToListAsync());
    }
}
