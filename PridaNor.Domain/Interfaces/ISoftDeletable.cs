namespace PridaNor.Domain.Interfaces;

/// <summary>
/// A delete of such an entity is saved as an update setting IsDeleted and DeletedAt.
/// </summary>
public interface ISoftDeletable
{
    bool IsDeleted { get; set; }
    DateTime? DeletedAt { get; set; }
}
