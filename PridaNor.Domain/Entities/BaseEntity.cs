using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Key and audit times shared by every entity; the DbContext stamps the times on save.
/// </summary>
public abstract class BaseEntity : IEntity, IAuditableEntity
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
