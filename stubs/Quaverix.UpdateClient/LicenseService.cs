// Stands in for the maker's update-client library (Quaverix.UpdateClient): licence validation. The
// licence server can't be reached, so every validation is refused.
using Quaverix.UpdateClient.Models;

namespace Quaverix.UpdateClient;

public interface ILicenseService
{
    Task<LicenseValidationResult> ValidateAsync(CancellationToken ct = default);
}

public class LicenseService : ILicenseService
{
    public Task<LicenseValidationResult> ValidateAsync(CancellationToken ct = default) =>
        Task.FromResult(new LicenseValidationResult { Message = "The licence server is not available; the licence cannot be validated." });
}
