using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Stored in the AcctDocuments table.
/// </summary>
public class Document : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string FileName { get; set; } = string.Empty;
}
