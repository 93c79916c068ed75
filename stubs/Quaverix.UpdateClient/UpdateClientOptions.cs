// Stands in for the maker's update-client library (Quaverix.UpdateClient): settings of the update client.
namespace Quaverix.UpdateClient;

public class UpdateClientOptions
{
    public string ServerBaseUrl { get; set; } = "";
    public string CurrentVersion { get; set; } = "1.0.0";
    public string AppName { get; set; } = "";
    public string AppVariant { get; set; } = "";
    public string Channel { get; set; } = "stable";
    /// <summary>Key for manifest signatures; this stand-in reads unsigned manifests only, so it is not used.</summary>
    public string PublicKeyPem { get; set; } = "";
}
