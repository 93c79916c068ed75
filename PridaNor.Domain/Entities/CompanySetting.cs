using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Key/value row; raw SQL reads the Key and Value columns by name.
/// </summary>
public class CompanySetting : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
