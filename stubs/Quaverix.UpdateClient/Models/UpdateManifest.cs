// Stands in for the maker's update-client library (Quaverix.UpdateClient.Models): the update manifest.
namespace Quaverix.UpdateClient.Models;

public class UpdateManifest
{
    public string Version { get; set; } = "";
    public bool ForceUpdate { get; set; }
}
