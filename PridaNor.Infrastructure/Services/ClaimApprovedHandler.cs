/*
 * Turns an approved employee claim, delivered as a JSON integration event, into one expense record
 * for the event's company. HandleAsync deserializes the payload, takes that company's expense
 * category with the lowest Id as the target, builds an Expense from the claim and saves it at
 * once. It logs a warning and returns false when the payload is null or the company has no
 * categories, and returns true once the expense is stored.
 */
using PridaNor.Domain.Entities;
using PridaNor.Infrastructure.Persistence;
using Quaverix.AppBridge;
using Quaverix.AppBridge.Payloads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PridaNor.Infrastructure.Services;

public class ClaimApprovedHandler : IIntegrationEventHandler
{
    private readonly PridaNorDbContext _db;
    private readonly ILogger<ClaimApprovedHandler> _logger;

    public string EventType => "ClaimApproved";

    public ClaimApprovedHandler(PridaNorDbContext db, ILogger<ClaimApprovedHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(IntegrationEvent evt, CancellationToken ct = default)
    {
        // A JSON literal null gives a null payload, which is handled below; text that is not valid
        // JSON makes the deserializer throw instead.
        var payload = System.Text.Json.JsonSerializer.Deserialize<ClaimApprovedPayload>(evt.Payload);
        if (payload == null)
        {
            _logger.LogWarning("Could not deserialize ClaimApproved payload for event {Id}", evt.Id);
            return false;
        }

        _logger.LogInformation("Processing ClaimApproved: {ClaimNumber} from {Employee}, total={Amount:C}",
            payload.ClaimNumber, payload.EmployeeName, payload.TotalAmount);

        // Find a default expense category (first one for this company)
        var defaultCategory = await _db.ExpenseCategories
            .Where(c => c.CompanyId == evt.CompanyId)
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync(ct);

        if (defaultCategory == null)
        {
            _logger.LogWarning("No expense categories found for company {CompanyId}, cannot create expense for claim {Claim}",
                evt.CompanyId, payload.ClaimNumber);
            return false;
        }

        // The description falls back to the claim number when the claim has no description, so
        // employee A with claim C-1 gives "Employee claim: A - C-1". A claim paid via payroll is
        // marked not reimbursable.
        var expense = new Expense
        {
            CompanyId = evt.CompanyId,
            ExpenseCategoryId = defaultCategory.Id,
            Date = payload.ClaimDate,
            Description = $"Employee claim: {payload.EmployeeName} - {payload.Description ?? payload.ClaimNumber}",
            Amount = payload.TotalAmount,
            IsReimbursable = !payload.PaidViaPayroll
        };

        _db.Expenses.Add(expense);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Created expense entry for claim {ClaimNumber}, category={Category}, amount={Amount:C}",
            payload.ClaimNumber, defaultCategory.Id, payload.TotalAmount);
        return true;
    }
}
