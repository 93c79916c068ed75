// Stands in for the maker's update-client library (Quaverix.UpdateClient): the update check.
using System.Net.Http.Json;
using Quaverix.UpdateClient.Models;

namespace Quaverix.UpdateClient;

public interface IUpdateService
{
    /// <summary>The manifest of a newer version, or null when there is none or the server gives no answer.</summary>
    Task<UpdateManifest?> CheckForUpdateAsync(CancellationToken ct = default);
}

/// <summary>
/// Asks GET {ServerBaseUrl}/api/updates/{AppName}/{Channel}/latest?variant={AppVariant} for the JSON
/// manifest of the latest release, e.g. {"Version":"1.2.0","ForceUpdate":false}.
/// </summary>
public class UpdateService(HttpClient http, UpdateClientOptions options) : IUpdateService
{
    public async Task<UpdateManifest?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var url = $"{options.ServerBaseUrl.TrimEnd('/')}/api/updates/{Uri.EscapeDataString(options.AppName)}/{Uri.EscapeDataString(options.Channel)}/latest?variant={Uri.EscapeDataString(options.AppVariant)}";
            var manifest = await http.GetFromJsonAsync<UpdateManifest>(url, ct);
            if (manifest is null
                || !Version.TryParse(manifest.Version, out var latest)
                || !Version.TryParse(options.CurrentVersion, out var current))
                return null;
            return latest > current ? manifest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }
}
