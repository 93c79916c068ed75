// Stands in for the maker's Quaverix.SharedSession library: single sign-on hand-over between sibling
// desktop apps. A sibling app that signed a user in leaves that user's email in a file under the
// shared Quaverix data folder; the next app to start sees it as a pending shared session.
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.SharedSession;

public sealed class SharedSessionReader
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaverix", "shared-session");

    /// <summary>The email a sibling app left signed in, or null when there is none.</summary>
    public string? PendingEmail
    {
        get
        {
            var email = File.Exists(_path) ? File.ReadAllText(_path).Trim() : "";
            return email.Length == 0 ? null : email;
        }
    }
}

public static class SharedSessionServiceCollectionExtensions
{
    public static IServiceCollection AddSharedSession(this IServiceCollection services)
        => services.AddSingleton<SharedSessionReader>();
}
