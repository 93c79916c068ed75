// Stands in for the FreshBooks API (sign-in page, OAuth token endpoint, identity and the
// accounting lists) that PridaNor's FreshBooksService calls. Everything is kept in memory and the
// records come from seed.json; the accepted client id and secret come from appsettings.json.
// Start: dotnet run --project stubs/FreshBooksApi -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var clientId = app.Configuration["FreshBooks:ClientId"] ?? "";
var clientSecret = app.Configuration["FreshBooks:ClientSecret"] ?? "";
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
var accountId = seed["business"]!["account_id"]!.GetValue<string>();

var codes = new ConcurrentDictionary<string, string>();          // code -> redirect_uri
var accessTokens = new ConcurrentDictionary<string, DateTime>();  // token -> expiry (UTC)
var refreshTokens = new ConcurrentDictionary<string, bool>();

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

// The authorization page: a known client id gets a one-time code shown on the page (the
// out-of-band redirect) or sent to its redirect address.
app.MapGet("/oauth/authorize", (string? client_id, string? response_type, string? redirect_uri) =>
{
    if (client_id != clientId) return Results.Content("<h1>Unknown client</h1>", "text/html", statusCode: 400);
    if (response_type != "code") return Results.Content("<h1>Unsupported response type</h1>", "text/html", statusCode: 400);
    // Any known client id gets a code at once, with no sign-in or consent step, unlike FreshBooks,
    // where the user signs in and approves the app first.
    var code = NewToken();
    codes[code] = redirect_uri ?? "";
    if (!string.IsNullOrEmpty(redirect_uri) && redirect_uri != "urn:ietf:wg:oauth:2.0:oob")
        return Results.Redirect($"{redirect_uri}{(redirect_uri.Contains('?') ? '&' : '?')}code={code}");
    return Results.Content($"<h1>Authorization code</h1><p>Copy this code into the application:</p><code id=\"code\">{code}</code>", "text/html");
});

// Token endpoint: authorization_code and refresh_token grants, JSON or form body.
app.MapPost("/auth/oauth/token", async (HttpRequest request) =>
{
    Dictionary<string, string?> body;
    if (request.HasFormContentType)
        body = (await request.ReadFormAsync()).ToDictionary(kv => kv.Key, kv => (string?)kv.Value.ToString());
    else
        body = (await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(request.Body) ?? [])
            .ToDictionary(kv => kv.Key, kv => kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : kv.Value.GetRawText());

    if (body.GetValueOrDefault("client_id") != clientId || body.GetValueOrDefault("client_secret") != clientSecret)
        return Error(401, "invalid_client", "Client authentication failed due to unknown client, no client authentication included, or unsupported authentication method.");
    switch (body.GetValueOrDefault("grant_type"))
    {
        case "authorization_code":
            if (body.GetValueOrDefault("code") is not { } code || !codes.TryRemove(code, out var redirect))
                return Error(400, "invalid_grant", "The provided authorization grant is invalid, expired, revoked, or was issued to another client.");
            if (redirect != (body.GetValueOrDefault("redirect_uri") ?? ""))
                return Error(400, "invalid_grant", "The redirect URI does not match the one used for the authorization request.");
            break;
        case "refresh_token":
            if (body.GetValueOrDefault("refresh_token") is not { } refresh || !refreshTokens.TryRemove(refresh, out _))
                return Error(400, "invalid_grant", "The refresh token is invalid or was already used.");
            break;
        default:
            return Error(400, "unsupported_grant_type", "The authorization grant type is not supported.");
    }
    var access = NewToken();
    var newRefresh = NewToken();
    accessTokens[access] = DateTime.UtcNow.AddHours(12);
    refreshTokens[newRefresh] = true;
    return Results.Json(new
    {
        access_token = access, token_type = "Bearer", expires_in = 43200, refresh_token = newRefresh,
        scope = "user:profile:read user:clients:read user:invoices:read user:expenses:read user:payments:read",
        created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    });
});

// Every call below needs a live bearer token; the accounting calls also need the seeded account.
var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : "";
    if (!accessTokens.TryGetValue(token, out var expires) || expires <= DateTime.UtcNow)
        return Error(401, "unauthenticated", "This action requires authentication to continue.");
    if (context.HttpContext.Request.RouteValues.TryGetValue("accountId", out var id) && (string?)id != accountId)
        return Results.Json(new { response = new { errors = new[] { new { message = "The server could not verify that you are authorized to access the URL requested." } } } }, statusCode: 403);
    return await next(context);
});

api.MapGet("/auth/api/v1/users/me", () =>
{
    var user = seed["user"]!.DeepClone().AsObject();
    user["business_memberships"] = new JsonArray(new JsonObject { ["role"] = "owner", ["business"] = seed["business"]!.DeepClone() });
    return Results.Json(new JsonObject { ["response"] = user });
});

api.MapGet("/accounting/account/{accountId}/users/clients", (HttpRequest r) => Page(r, "clients"));
api.MapGet("/accounting/account/{accountId}/invoices/invoices", (HttpRequest r) => Page(r, "invoices"));
api.MapGet("/accounting/account/{accountId}/expenses/expenses", (HttpRequest r) => Page(r, "expenses"));
api.MapGet("/accounting/account/{accountId}/expenses/categories", (HttpRequest r) => Page(r, "categories"));
api.MapGet("/accounting/account/{accountId}/payments/payments", (HttpRequest r) => Page(r, "payments"));
api.MapGet("/accounting/account/{accountId}/invoices/invoices/{invoiceId}", (string invoiceId, HttpRequest r) =>
{
    var invoice = seed["invoices"]!.AsArray().FirstOrDefault(i => i!["id"]!.ToString() == invoiceId);
    if (invoice is null)
        return Results.Json(new { response = new { errors = new[] { new { message = "Requested resource could not be found." } } } }, statusCode: 404);
    return Results.Json(new JsonObject { ["response"] = new JsonObject { ["result"] = new JsonObject { ["invoice"] = Shape(invoice, r) } } });
});

app.Run();

// One page of a seeded list in FreshBooks' list shape (page, pages, per_page, total).
IResult Page(HttpRequest request, string name)
{
    var all = seed[name]!.AsArray();
    // Only page, per_page and include[]=lines are read here, so search filters that FreshBooks
    // applies to its list endpoints are ignored and every call pages through the whole seeded
    // list.
    var perPage = Math.Clamp(int.TryParse(request.Query["per_page"], out var pp) ? pp : 15, 1, 100);
    var page = Math.Max(int.TryParse(request.Query["page"], out var p) ? p : 1, 1);
    var pages = Math.Max((all.Count + perPage - 1) / perPage, 1);
    var rows = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(row => Shape(row!, request)).ToArray());
    return Results.Json(new JsonObject
    {
        ["response"] = new JsonObject
        {
            ["result"] = new JsonObject { [name] = rows, ["page"] = page, ["pages"] = pages, ["per_page"] = perPage, ["total"] = all.Count }
        }
    });
}

// Invoice lines are only sent when asked for with include[]=lines, as FreshBooks does.
JsonNode Shape(JsonNode row, HttpRequest request)
{
    var copy = row.DeepClone().AsObject();
    if (!request.Query["include[]"].Contains("lines")) copy.Remove("lines");
    return copy;
}
