/*
 * Builds the desktop host. It registers the Blazor WebView, file logging, MudBlazor, session and
 * authentication services, and the application and infrastructure layers. After the build, it
 * restores the saved session and hooks logging of unhandled exceptions. It then seeds the
 * database, blocking until seeding finishes, and starts every registered hosted service itself in
 * the background.
 */
using PridaNor.Application;
using PridaNor.Desktop.Auth;
using PridaNor.Infrastructure;
using PridaNor.Shared.Constants;
using PridaNor.Web.Auth;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using MudBlazor.Services;
using Quaverix.SharedSession;

namespace PridaNor.Desktop;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddMauiBlazorWebView();

        // The log file is written to app.log inside AppConstants.DatabaseFolder, under the local
        // application data folder.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppConstants.DatabaseFolder, "app.log");
        builder.Logging.AddProvider(new FileLoggerProvider(logPath));
        builder.Logging.SetMinimumLevel(LogLevel.Debug);
        // Debug is the minimum for all categories except the framework categories filtered here,
        // which log only at Warning and above.
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.AspNetCore.Components.RenderTree", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Extensions.Localization", LogLevel.Warning);
        builder.Logging.AddFilter("MudBlazor", LogLevel.Warning);

        builder.Services.AddMudServices();

        builder.Services.AddSharedSession();

        builder.Services.AddSingleton<SessionStore>();
        // ISessionStore resolves to the same singleton SessionStore, so both types share one
        // session state.
        builder.Services.AddSingleton<PridaNor.Application.Common.Interfaces.ISessionStore>(sp => sp.GetRequiredService<SessionStore>());
        builder.Services.AddAuthorizationCore();
        builder.Services.AddScoped<LocalAuthenticationStateProvider>();
        // Within a scope, AuthenticationStateProvider resolves to the same
        // LocalAuthenticationStateProvider instance.
        builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<LocalAuthenticationStateProvider>());

        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(
            localDatabasePath: null,
            configuration: builder.Configuration,
            appDirectoryName: "desktop");

        var app = builder.Build();

        // Restore persisted session before any page loads
        var sessionStore = app.Services.GetRequiredService<SessionStore>();
        sessionStore.RestoreFromPreferences();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The logger factory is resolved with GetService and null checks, so a missing factory
            // does not throw inside the handler.
            var logger = app.Services.GetService<ILoggerFactory>()?.CreateLogger("AppDomain");
            logger?.LogCritical(e.ExceptionObject as Exception, "UNHANDLED EXCEPTION (AppDomain)");
        };

        // Seeding runs on a thread-pool thread while the caller blocks on the result. This
        // guarantees the database is seeded before the app is returned, and any seeding exception
        // is rethrown here. Task.Run keeps the blocking wait off the caller's synchronization
        // context.
        Task.Run(async () =>
        {
            // The scope supplies the scoped DbContext for seeding and disposes it afterwards.
            using var scope = app.Services.CreateScope();
            await Infrastructure.Persistence.Seed.DatabaseSeeder.SeedAsync(
                scope.ServiceProvider.GetRequiredService<Infrastructure.Persistence.PridaNorDbContext>());
        }).GetAwaiter().GetResult();

        // Not awaited. Services start one after another in the order they are resolved, and a
        // failed StartAsync is logged so the remaining services still start.
        _ = Task.Run(async () =>
        {
            var hostedServices = app.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>();
            foreach (var service in hostedServices)
            {
                try { await service.StartAsync(CancellationToken.None); }
                catch (Exception ex)
                {
                    var logger = app.Services.GetService<ILoggerFactory>()?.CreateLogger("HostedServices");
                    logger?.LogError(ex, "Failed to start hosted service {Service}", service.GetType().Name);
                }
            }
        });

        return app;
    }
}
