/*
 * Creates and manages in-app notifications for overdue invoices. CheckAndCreateNotificationsAsync
 * scans unpaid, non-voided invoices that are past their due date. It adds one notification per
 * invoice unless a non-dismissed notification already points at that invoice, so running it
 * repeatedly does not pile up duplicates. The list, dismiss and mark-as-read methods work on the
 * same Notifications set. Dismissing a notification is what lets a later check create a new one
 * for the same invoice.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.DTOs;
using PridaNor.Domain.Entities;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class NotificationService : INotificationService
{
    private readonly PridaNorDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public NotificationService(PridaNorDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task CheckAndCreateNotificationsAsync(CancellationToken ct = default)
    {
        // With no company selected, new notifications get CompanyId 0.
        var companyId = _currentUser.CompanyId ?? 0;
        // DateTime.Today is the local date at midnight, so an invoice due today is not yet overdue
        // but one due yesterday is.
        var today = DateTime.Today;

        // Overdue invoices
        var overdueInvoices = await _db.Invoices
            .Where(i => i.DueDate < today && i.Status != Domain.Enums.InvoiceStatus.Paid
                     && i.Status != Domain.Enums.InvoiceStatus.Voided)
            .ToListAsync(ct);

        foreach (var invoice in overdueInvoices)
        {
            // Dismissed notifications don't count here, so a dismissed notice is created again on
            // the next check while the invoice stays overdue; this runs one query per invoice.
            var existing = await _db.Notifications.AnyAsync(n =>
                n.RelatedEntityType == "Invoice" && n.RelatedEntityId == invoice.Id && !n.IsDismissed, ct);

            if (!existing)
            {
                // Outstanding is Total minus AmountPaid, formatted as currency for the current
                // culture; for example, a total of 500 with 200 paid shows 300.
                _db.Notifications.Add(new Notification
                {
                    CompanyId = companyId,
                    Title = $"Overdue Invoice: {invoice.InvoiceNumber}",
                    Message = $"Invoice {invoice.InvoiceNumber} was due on {invoice.DueDate:d}. Outstanding: {invoice.Total - invoice.AmountPaid:C}",
                    Category = "Invoice",
                    RelatedEntityType = "Invoice",
                    RelatedEntityId = invoice.Id,
                    DueDate = invoice.DueDate
                });
            }
        }

        // One save covers all the additions, and it runs even when nothing was added.
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<NotificationDto>> GetActiveNotificationsAsync(CancellationToken ct = default)
    {
        // Newest first by CreatedAt; notifications that are read but not dismissed are still
        // included, carrying IsRead for the caller.
        var notifications = await _db.Notifications
            .Where(n => !n.IsDismissed)
            .OrderByDescending(n => n.CreatedAt)
            .ToListAsync(ct);

        return notifications.Select(n => new NotificationDto(
            n.Id, n.Title, n.Message, n.Category, n.DueDate, n.IsRead)).ToList();
    }

    public async Task DismissAsync(int notificationId, CancellationToken ct = default)
    {
        // An unknown id is ignored without error, here and in MarkAsReadAsync.
        var n = await _db.Notifications.FindAsync([notificationId], ct);
        if (n is not null)
        {
            n.IsDismissed = true;
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task MarkAsReadAsync(int notificationId, CancellationToken ct = default)
    {
        var n = await _db.Notifications.FindAsync([notificationId], ct);
        if (n is not null)
        {
            n.IsRead = true;
            await _db.SaveChangesAsync(ct);
        }
    }
}
