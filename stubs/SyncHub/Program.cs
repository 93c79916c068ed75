// Stands in for the MassSync hub server: an in-memory change ledger and file store shared by
// apps that sync through Quaverix.SyncClient. Start: dotnet run --project stubs/SyncHub -- --urls http://127.0.0.1:5020
// API keys (X-Api-Key) map to app names in appsettings.json "SyncHub:ApiKeys".
namespace SyncHub;

internal static class Program
{
    private static Task Main(string[] args) => HubApp.Build(args).RunAsync();
}
