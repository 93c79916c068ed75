/*
 * Record of one sync run with an outside provider, counting records processed, created, updated
 * and failed. Provider, SyncType and Direction are free text, and SyncCompletedAt is nullable, so
 * a row may have no end time.
 */
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class IntegrationSyncLog : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string SyncType { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public DateTime SyncStartedAt { get; set; }
    public DateTime? SyncCompletedAt { get; set; }
    public int RecordsProcessed { get; set; }
    public int RecordsCreated { get; set; }
    public int RecordsUpdated { get; set; }
    public int RecordsFailed { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
