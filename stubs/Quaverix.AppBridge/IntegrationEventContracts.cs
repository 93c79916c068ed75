// Stands in for the maker's app-bridge library (Quaverix.AppBridge): the handler and publisher contracts.
namespace Quaverix.AppBridge;

public interface IIntegrationEventHandler
{
    /// <summary>The <see cref="IntegrationEvent.EventType"/> this handler takes.</summary>
    string EventType { get; }

    /// <summary>False when the event could not be applied.</summary>
    Task<bool> HandleAsync(IntegrationEvent evt, CancellationToken ct = default);
}

public interface IIntegrationEventPublisher
{
    /// <summary>Queues an event with the payload as JSON for <paramref name="targetApp"/>.</summary>
    Task PublishAsync<TPayload>(string eventType, string targetApp, TPayload payload, int companyId, string? correlationId = null, CancellationToken ct = default);
}
