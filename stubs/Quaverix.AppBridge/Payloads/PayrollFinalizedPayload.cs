// Stands in for the maker's app-bridge library (Quaverix.AppBridge.Payloads): a finalized payroll run.
namespace Quaverix.AppBridge.Payloads;

public class PayrollFinalizedPayload
{
    public int PayrollPeriodYear { get; set; }
    public int PayrollPeriodMonth { get; set; }
    public decimal TotalGrossPay { get; set; }
    public decimal TotalEmployerCpf { get; set; }
    public decimal TotalSdl { get; set; }
    public decimal TotalNetPay { get; set; }
    public decimal TotalEmployeeCpf { get; set; }
    public DateTime FinalizedAt { get; set; }
}
