namespace PridaNor.Domain.Interfaces;

/// <summary>
/// Stamped by the DbContext's SaveChangesAsync; sync reads UpdatedAt on every table.
/// </summary>
public interface IAuditableEntity
{
    DateTime CreatedAt { get; set; }
    DateTime UpdatedAt { get; set; }
}
