/*
 * Tests the table-by-table map that turns a row into a business key joined with "|", and, where
 * foreign keys are involved, replaces each id with its parent's key and later resolves such keys
 * back to local ids. The resolving calls query a small in-memory SQLite database built in the
 * constructor.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Quaverix.SyncClient.NaturalKeys;
using Xunit;

namespace PridaNor.Tests.Sync;

public class NaturalKeyMapTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while this connection is open. It is opened in the
    /// constructor and disposed after each test.
    /// </summary>
    private readonly SqliteConnection _db = new("Data Source=:memory:");

    public NaturalKeyMapTests()
    {
        _db.Open();
        using var cmd = _db.CreateCommand();
        // Each company has its own INV-1 and account 4000, so ids can only be told apart through
        // the company name. The second name holds a colon.
        cmd.CommandText = """
            CREATE TABLE Companies (Id INTEGER PRIMARY KEY, Name TEXT);
            CREATE TABLE Invoices (Id INTEGER PRIMARY KEY, CompanyId INTEGER, InvoiceNumber TEXT);
            CREATE TABLE Accounts (Id INTEGER PRIMARY KEY, CompanyId INTEGER, Code TEXT);
            INSERT INTO Companies VALUES (7, 'Example Co');
            INSERT INTO Invoices VALUES (11, 7, 'INV-1');
            INSERT INTO Accounts VALUES (21, 7, '4000');
            INSERT INTO Companies VALUES (8, 'Studio: Design');
            INSERT INTO Invoices VALUES (12, 8, 'INV-1');
            INSERT INTO Accounts VALUES (22, 8, '4000');
            """;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public void BuildNaturalKey_JoinsKeyColumnsInMapOrder_AndRejectsMissingOrEmpty()
    {
        var json = JsonDocument.Parse("""{"name":"Acme","companyId":1,"contactType":"Vendor"}""").RootElement;
        // Parts follow the map's order, CompanyId, Name then ContactType, not the JSON order.
        // Lowercase property names still match.
        Assert.Equal("1|Acme|Vendor", NaturalKeyMap.BuildNaturalKey("Contacts", json));
        // A null CompanyId part gives no key, and so does a table the map lacks.
        Assert.Null(NaturalKeyMap.BuildNaturalKey("Contacts", JsonDocument.Parse("""{"Name":"Acme","CompanyId":null,"ContactType":"V"}""").RootElement));
        Assert.Null(NaturalKeyMap.BuildNaturalKey("NoSuchTable", json));

        Assert.Equal("a@b.sg", NaturalKeyMap.BuildNaturalKey("Users", new Dictionary<string, object> { ["email"] = "a@b.sg" }));
        // The Users key is the email alone, and an empty email gives no key.
        Assert.Null(NaturalKeyMap.BuildNaturalKey("Users", new Dictionary<string, object> { ["Email"] = "" }));
    }

    [Fact]
    public async Task ResolvedKey_ReplacesFksWithParentBusinessKeys_AndPullResolvesThemBack()
    {
        var line = new Dictionary<string, object> { ["InvoiceId"] = 11, ["AccountId"] = 21, ["Description"] = "Line" };
        var key = await NaturalKeyMap.BuildNaturalKeyResolvedAsync("InvoiceLines", line, _db);
        // InvoiceId 11 becomes company 7's name plus "INV-1", giving "Example Co:INV-1". AccountId
        // 21 becomes "Example Co:4000". The Description part stays as it is.
        Assert.Equal("Example Co:INV-1|Example Co:4000|Line", key);

        // The pull side looks the names up again and returns local ids 11 and 21, as longs, both
        // in the key and in the foreign-key map.
        var (localKey, fks) = await NaturalKeyMap.ResolveNaturalKeyForPullAsync("InvoiceLines", key!, _db);
        Assert.Equal("11|21|Line", localKey);
        Assert.Equal(11L, fks!["InvoiceId"]);
        Assert.Equal(21L, fks["AccountId"]);

        // A company name holding the parent key's delimiter still finds its rows.
        var colon = new Dictionary<string, object> { ["InvoiceId"] = 12, ["AccountId"] = 22, ["Description"] = "Line" };
        var colonKey = await NaturalKeyMap.BuildNaturalKeyResolvedAsync("InvoiceLines", colon, _db);
        // "Studio: Design" resolves back to invoice 12 and account 22.
        Assert.Equal("12|22|Line", (await NaturalKeyMap.ResolveNaturalKeyForPullAsync("InvoiceLines", colonKey!, _db)).ResolvedKey);
    }

    [Fact]
    public async Task MissingParentNullPartOrWrongPartCount_GivesNoKey()
    {
        var orphan = new Dictionary<string, object> { ["InvoiceId"] = 99, ["AccountId"] = 21, ["Description"] = "Line" };
        // No invoice has id 99, so no key is built.
        Assert.Null(await NaturalKeyMap.BuildNaturalKeyResolvedAsync("InvoiceLines", orphan, _db));
        var unreferenced = new Dictionary<string, object> { ["CompanyId"] = 7, ["PaymentDate"] = "2024-03-05", ["Reference"] = null! };
        Assert.Null(await NaturalKeyMap.BuildNaturalKeyResolvedAsync("Payments", unreferenced, _db)); // as BuildNaturalKey gives

        // No company is called "Other Co", so the key does not resolve.
        Assert.Null((await NaturalKeyMap.ResolveNaturalKeyForPullAsync("InvoiceLines", "Other Co:INV-1|Example Co:4000|Line", _db)).ResolvedKey);
        // Two parts where InvoiceLines needs three, so the key does not resolve.
        Assert.Null((await NaturalKeyMap.ResolveNaturalKeyForPullAsync("InvoiceLines", "Example Co:INV-1|Line", _db)).ResolvedKey);
    }
}
