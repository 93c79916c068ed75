// Stands in for the Wise API (profile, balances, balance statements and rates) that PridaNor's
// WiseService calls. The profiles, balances with their transactions, and rates come from
// seed.json; the accepted API token comes from appsettings.json.
// Start: dotnet run --project stubs/WiseApi -- --urls http://127.0.0.1:5100
using System.Globalization;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var apiToken = app.Configuration["Wise:ApiToken"] ?? "";
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();

static IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);
static IResult NotFound(string message) =>
    Results.Json(new { errors = new[] { new { code = "NOT_FOUND", message } } }, statusCode: 404);

// Every call needs the API token as a bearer token, and a profile of the seed where the path names one.
var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header[7..] != apiToken)
        return Error(401, "invalid_token", "Invalid token");
    if (context.HttpContext.Request.RouteValues.TryGetValue("profileId", out var id) && Profile((string)id!) is null)
        return NotFound($"Profile {id} was not found.");
    return await next(context);
});

api.MapGet("/v2/profiles/{profileId}", (string profileId) => Results.Json(Profile(profileId)));

// The profile's balances, of the asked types (comma-separated; all types when none is asked).
api.MapGet("/v4/profiles/{profileId}/balances", (string profileId, string? types) =>
{
    var wanted = (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    return Results.Json(new JsonArray(Balances(profileId)
        .Where(b => wanted.Length == 0 || wanted.Contains(b["type"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase))
        .Select(b => { var copy = b.DeepClone().AsObject(); copy.Remove("transactions"); copy.Remove("profileId"); return (JsonNode)copy; })
        .ToArray()));
});

// The balance's transactions dated within [intervalStart, intervalEnd], oldest first; the currency must be the balance's.
api.MapGet("/v1/profiles/{profileId}/balance-statements/{balanceId}/statement.json",
    (string profileId, string balanceId, string? currency, string? intervalStart, string? intervalEnd) =>
{
    var balance = Balances(profileId).FirstOrDefault(b => b["id"]!.ToString() == balanceId);
    if (balance is null) return NotFound($"Balance {balanceId} was not found.");
    if (!string.Equals(currency, balance["currency"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
        return Error(400, "invalid_request", $"Currency must be the balance's currency, {balance["currency"]}.");
    if (!TryDate(intervalStart, out var start) || !TryDate(intervalEnd, out var end) || end < start)
        return Error(400, "invalid_request", "intervalStart and intervalEnd must be ISO 8601 times, the start not after the end.");
    var rows = balance["transactions"]!.AsArray()
        .Select(t => (Row: t!, At: DateTimeOffset.Parse(t!["date"]!.GetValue<string>(), CultureInfo.InvariantCulture)))
        .Where(t => t.At >= start && t.At <= end)
        .OrderBy(t => t.At)
        .Select(t => t.Row.DeepClone())
        .ToArray();
    return Results.Json(new JsonObject { ["transactions"] = new JsonArray(rows) });
});

// The rate from source to target: the seeded pair, else the inverse of the seeded opposite pair.
api.MapGet("/v1/rates", (string? source, string? target) =>
{
    if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) return Error(400, "invalid_request", "source and target are required.");
    (source, target) = (source.ToUpperInvariant(), target.ToUpperInvariant());
    var rates = seed["rates"]!.AsArray().Select(r => r!).ToList();
    var rate = rates.FirstOrDefault(r => Pair(r, source, target))?.DeepClone();
    if (rate is null && rates.FirstOrDefault(r => Pair(r, target, source)) is { } opposite)
        rate = new JsonObject
        {
            ["source"] = source, ["target"] = target,
            ["rate"] = Math.Round(1m / opposite["rate"]!.GetValue<decimal>(), 6), ["time"] = opposite["time"]!.DeepClone()
        };
    return Results.Json(rate is null ? new JsonArray() : new JsonArray(rate));
});

app.Run();

JsonObject? Profile(string id) => seed["profiles"]!.AsArray().FirstOrDefault(p => p!["id"]!.ToString() == id)?.AsObject();

IEnumerable<JsonObject> Balances(string profileId) =>
    seed["balances"]!.AsArray().Select(b => b!.AsObject()).Where(b => b["profileId"]!.ToString() == profileId);

static bool Pair(JsonNode rate, string? source, string? target) =>
    rate["source"]!.GetValue<string>() == source && rate["target"]!.GetValue<string>() == target;

static bool TryDate(string? text, out DateTimeOffset at) =>
    DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at);
