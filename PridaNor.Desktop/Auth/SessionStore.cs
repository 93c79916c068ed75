/*
 * Keeps the signed-in user and active company in one immutable Session record that is replaced
 * rather than edited in place. SetSession, SetCompany and Clear all end in Save, which swaps the
 * record and rewrites session.json under the lock. Before RestoreFromPreferences runs, every
 * property reports a signed-out user.
 */
using System.Text.Json;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Shared.Constants;
using Quaverix.SharedSession;

namespace PridaNor.Desktop.Auth;

/// <summary>
/// The signed-in user and company for the whole app (a singleton). Every change is written to
/// session.json beside the database, since MAUI Preferences is not available on plain net10.0;
/// RestoreFromPreferences reads it back at start-up.
/// </summary>
public class SessionStore(SharedSessionReader sharedSession) : ISessionStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConstants.DatabaseFolder, "session.json");
    private readonly Lock _lock = new();
    private Session _session = new();

    public int? UserId => _session.UserId;
    public int? CompanyId => _session.CompanyId;
    public string? CompanyName => _session.CompanyName;
    public string? Email => _session.Email;
    public string? Role => _session.Role;
    public bool IsAuthenticated => UserId.HasValue;
    public bool HasPendingSharedSession => !IsAuthenticated && PendingEmail != null;
    public string? PendingEmail => sharedSession.PendingEmail;

    public void SetSession(int userId, string email, string? role, int? companyId, string? companyName)
        => Save(new Session(userId, email, role, companyId, companyName));

    public void SetCompany(int companyId, string companyName)
    {
        // Taking the lock here too makes reading the current record and saving its copy a single
        // step; Lock can be entered again by the same thread inside Save.
        lock (_lock) Save(_session with { CompanyId = companyId, CompanyName = companyName });
    }

    public void Clear() => Save(new Session());

    public void RestoreFromPreferences()
    {
        // With no file the current session is kept; a malformed file makes Deserialize throw out
        // of this method, and a file holding null gives the empty session.
        if (File.Exists(_path))
            _session = JsonSerializer.Deserialize<Session>(File.ReadAllText(_path)) ?? new Session();
    }

    private void Save(Session session)
    {
        lock (_lock)
        {
            _session = session;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Memory changes before the write, so a failed write leaves memory and file out of
            // step.
            File.WriteAllText(_path, JsonSerializer.Serialize(session));
        }
    }

    private sealed record Session(int? UserId = null, string? Email = null, string? Role = null, int? CompanyId = null, string? CompanyName = null);
}
