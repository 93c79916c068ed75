/*
 * Keeps schedules that re-create a template journal entry at a fixed frequency and runs the ones
 * that are due. CreateAsync adds a schedule, DeactivateAsync switches one off, and GetAllAsync
 * lists them. ProcessDueTransactionsAsync copies the template through journalService once for each
 * missed date, posting the copy when needed, and then moves NextRunDate forward with Advance. Each
 * move forward is saved at once, so a later failure never undoes runs that already went through.
 */
using Microsoft.EntityFrameworkCore;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Each run copies the template journal entry through IJournalService, so the licence cap, the
/// closed-period rule and the balance check apply to every copy.
/// </summary>
public class RecurringTransactionService(
    PridaNorDbContext db,
    IJournalService journalService,
    IDateTimeProvider dateTime) : IRecurringTransactionService
{
    /// <summary>
    /// The sort by NextRunDate runs in the database and Map runs in memory afterwards, so the
    /// schedule due soonest comes first.
    /// </summary>
    public async Task<IReadOnlyList<RecurringTransactionDto>> GetAllAsync(CancellationToken ct = default)
        => (await db.RecurringTransactions.OrderBy(r => r.NextRunDate).ToListAsync(ct)).Select(Map).ToList();

    public async Task<Result<RecurringTransactionDto>> CreateAsync(RecurringTransactionDto dto, CancellationToken ct = default)
    {
        // The name is the schedule's key within the company.
        if (await db.RecurringTransactions.AnyAsync(r => r.Name == dto.Name, ct))
            return Result<RecurringTransactionDto>.Failure("A recurring transaction with this name already exists.");

        // NextRunDate is stored as given and is not compared with today, so a past date makes the
        // next processing run catch up on every period it missed.
        var entity = new RecurringTransaction
        {
            Name = dto.Name,
            Frequency = dto.Frequency,
            NextRunDate = dto.NextRunDate,
            LastRunDate = dto.LastRunDate,
            TemplateJournalEntryId = dto.TemplateJournalEntryId,
            IsActive = dto.IsActive
        };
        db.RecurringTransactions.Add(entity);
        await db.SaveChangesAsync(ct);
        return Result<RecurringTransactionDto>.Success(Map(entity));
    }

    /// <summary>
    /// Due means active with NextRunDate on or before today. Missed runs are caught up one by one;
    /// a run that fails stops its schedule at that date, and the errors are returned together.
    /// </summary>
    public async Task<Result> ProcessDueTransactionsAsync(CancellationToken ct = default)
    {
        var today = dateTime.Today;
        // Schedules with no template are filtered out here, so TemplateJournalEntryId!.Value below
        // always has a value.
        var due = await db.RecurringTransactions
            .Where(r => r.IsActive && r.NextRunDate <= today && r.TemplateJournalEntryId != null)
            .ToListAsync(ct);

        var errors = new List<string>();
        foreach (var schedule in due)
        {
            // The template is read once per schedule, so every catch-up copy of that schedule
            // comes from the same snapshot, status included.
            var template = await journalService.GetByIdAsync(schedule.TemplateJournalEntryId!.Value, ct);
            if (template is null)
            {
                errors.Add($"{schedule.Name}: template journal entry not found.");
                continue;
            }

            // Example: a monthly schedule with NextRunDate 10 Jan, processed on 25 Mar, runs three
            // times (10 Jan, 10 Feb, 10 Mar) and stops with NextRunDate at 10 Apr.
            while (schedule.NextRunDate <= today)
            {
                // Ids on the entry and on every line are set to 0, and Date becomes the scheduled
                // date rather than today; every other field is passed on from the template.
                var copy = template with
                {
                    Id = 0,
                    Date = schedule.NextRunDate,
                    Lines = template.Lines.Select(l => l with { Id = 0 }).ToList()
                };
                var created = await journalService.CreateEntryAsync(copy, ct);
                // A posted template gives posted copies; a draft template gives drafts.
                var posted = created.IsSuccess && template.Status == JournalEntryStatus.Posted
                    ? await journalService.PostEntryAsync(created.Value.Id, ct)
                    : Result.Success();
                // If the create succeeds but the post fails, the schedule still does not move
                // forward and the same date is tried again on the next run.
                if (!created.IsSuccess || posted.IsFailure)
                {
                    errors.Add($"{schedule.Name} ({schedule.NextRunDate:yyyy-MM-dd}): {created.Error ?? posted.Error}");
                    // break ends only this schedule's catch-up; the outer loop moves on to the
                    // next due schedule.
                    break;
                }

                schedule.LastRunDate = schedule.NextRunDate;
                schedule.NextRunDate = Advance(schedule.NextRunDate, schedule.Frequency);
                await db.SaveChangesAsync(ct);
            }
        }

        // The messages are joined with spaces into one failure, so a single broken schedule makes
        // the whole call fail even when others ran.
        return errors.Count == 0 ? Result.Success() : Result.Failure(string.Join(" ", errors));
    }

    public async Task<Result> DeactivateAsync(int id, CancellationToken ct = default)
    {
        var entity = await db.RecurringTransactions.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (entity is null)
            return Result.Failure("Recurring transaction not found.");
        // Only the flag changes; the row stays, and the due query skips it from now on.
        entity.IsActive = false;
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Any value other than the four listed advances by one year. AddMonths clamps to the end of
    /// the month, so 31 Jan monthly gives 28 or 29 Feb, and after that the day stays at 28 or 29.
    /// </summary>
    private static DateTime Advance(DateTime date, RecurrenceFrequency frequency) => frequency switch
    {
        RecurrenceFrequency.Daily => date.AddDays(1),
        RecurrenceFrequency.Weekly => date.AddDays(7),
        RecurrenceFrequency.Monthly => date.AddMonths(1),
        RecurrenceFrequency.Quarterly => date.AddMonths(3),
        _ => date.AddYears(1)
    };

    private static RecurringTransactionDto Map(RecurringTransaction r)
        => new(r.Id, r.Name, r.Frequency, r.NextRunDate, r.LastRunDate, r.TemplateJournalEntryId, r.IsActive);
}
