/*
 * Names the app, its identifier, and its database file and folder, as fixed strings.
 */
namespace PridaNor.Shared.Constants;

public static class AppConstants
{
    public const string AppName = "PridaNor";
    public const string AppId = "PridaNor";
    public const string DatabaseFileName = "pridanor.db";
    public const string DatabaseFolder = "PridaNor";
}
