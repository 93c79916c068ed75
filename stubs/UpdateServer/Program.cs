// Stands in for the maker's update server, which the update client (stubs/Quaverix.UpdateClient)
// asks for the latest release of an app on a channel. The releases come from manifests.json
// (app name -> channel -> manifests); the latest is the one with the highest version.
// Start: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5090
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var apps = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "manifests.json")))!.AsObject();

// GET /api/updates/{appName}/{channel}/latest?variant=...: the manifest of the highest version,
// 404 where the app or channel has none.
app.MapGet("/api/updates/{appName}/{channel}/latest", (string appName, string channel) =>
{
    var latest = (apps[appName]?[channel]?.AsArray() ?? [])
        .Where(m => Version.TryParse(m!["Version"]?.GetValue<string>(), out _))
        .MaxBy(m => Version.Parse(m!["Version"]!.GetValue<string>()));
    return latest is null
        ? Results.Json(new { error = $"No release of {appName} on the {channel} channel." }, statusCode: 404)
        : Results.Json(latest);
});

app.Run();
