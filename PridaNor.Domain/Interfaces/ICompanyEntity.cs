namespace PridaNor.Domain.Interfaces;

/// <summary>
/// Rows of one company; a CompanyId of 0 means unset and gets the current company on save.
/// </summary>
public interface ICompanyEntity
{
    int CompanyId { get; set; }
}
