// Stands in for the maker's update-client library (Quaverix.UpdateClient.Models): a licence check result.
namespace Quaverix.UpdateClient.Models;

public class LicenseValidationResult
{
    public bool Valid { get; init; }
    public bool IsOffline { get; init; }
    public int GraceDaysRemaining { get; init; }
    /// <summary>0 means no limit.</summary>
    public int MaxEmployees { get; init; }
    public int MaxInvoicesPerMonth { get; init; }
    public int MaxTransactionsPerMonth { get; init; }
    public string? Message { get; init; }
}
