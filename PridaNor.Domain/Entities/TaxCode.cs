/*
 * A tax code for one company with its Rate, whether it applies to sales, purchases or both, and
 * its GST treatment. IsActive starts true.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

/// <summary>
/// Rate is a fraction (0.09 for 9%).
/// </summary>
public class TaxCode : BaseEntity, ICompanyEntity
{
    public int CompanyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public TaxType TaxType { get; set; }
    public GstType GstType { get; set; }
    public bool IsActive { get; set; } = true;
}
