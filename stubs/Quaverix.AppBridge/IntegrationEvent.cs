// Stands in for the maker's app-bridge library (Quaverix.AppBridge): one row of the shared
// "_IntegrationEvents" queue through which sibling apps pass events to each other.
namespace Quaverix.AppBridge;

public class IntegrationEvent
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string EventType { get; set; } = "";
    public string SourceApp { get; set; } = "";
    /// <summary>The app that is to handle the event.</summary>
    public string TargetApp { get; set; } = "";
    /// <summary>JSON of the event's payload type.</summary>
    public string Payload { get; set; } = "{}";
    /// <summary>"Pending" until the target app has handled it, then "Processed" or "Failed".</summary>
    public string Status { get; set; } = "Pending";
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public string? CorrelationId { get; set; }
}
