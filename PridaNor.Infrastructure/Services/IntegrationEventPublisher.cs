using System.Text.Json;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Shared.Constants;
using Quaverix.AppBridge;

namespace PridaNor.Infrastructure.Services;

/// <summary>
/// Queues an event for another app as a pending row in _IntegrationEvents; the SyncClient carries the
/// row to the hub. The correlation id defaults to a new GUID because it is part of the row's sync key.
/// </summary>
public class IntegrationEventPublisher(PridaNorDbContext db) : IIntegrationEventPublisher
{
    public async Task PublishAsync<TPayload>(string eventType, string targetApp, TPayload payload, int companyId, string? correlationId = null, CancellationToken ct = default)
    {
        db.IntegrationEvents.Add(new IntegrationEvent
        {
            CompanyId = companyId,
            EventType = eventType,
            SourceApp = AppConstants.AppId,
            TargetApp = targetApp,
            Payload = JsonSerializer.Serialize(payload),
            Status = "Pending",
            CreatedAt = DateTime.UtcNow,
            CorrelationId = correlationId ?? Guid.NewGuid().ToString()
        });
        await db.SaveChangesAsync(ct);
    }
}
