// Stands in for the maker's app-bridge library (Quaverix.AppBridge.Payloads): an approved employee claim.
namespace Quaverix.AppBridge.Payloads;

public class ClaimApprovedPayload
{
    public string ClaimNumber { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public DateTime ClaimDate { get; set; }
    public string? Description { get; set; }
    public bool PaidViaPayroll { get; set; }
}
