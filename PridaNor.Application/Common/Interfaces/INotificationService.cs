/*
 * Runs its own checks to create notifications, lists the active ones as NotificationDto, and
 * dismisses or marks a single one read by id.
 */
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Common.Interfaces;

public interface INotificationService
{
    Task CheckAndCreateNotificationsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<NotificationDto>> GetActiveNotificationsAsync(CancellationToken ct = default);
    Task DismissAsync(int notificationId, CancellationToken ct = default);
    Task MarkAsReadAsync(int notificationId, CancellationToken ct = default);
}
