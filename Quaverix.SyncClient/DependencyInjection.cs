using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using Quaverix.SyncClient.Interceptors;
using Quaverix.SyncClient.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.SyncClient;

/// <summary>
/// DI registration for the Quaverix sync client.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the sync client, options and all background services.
    /// </summary>
    public static IServiceCollection AddQuaverixSyncClient(
        this IServiceCollection services,
        Action<SyncClientOptions> configure)
    {
        services.Configure(configure);

        // Strip non-ASCII characters from hub URL + API key up front. Invisible direction-marker or
        // zero-width characters would otherwise make every URI resolution on the HttpClient fail.
        var tmpOptions = new SyncClientOptions();
        // The delegate runs a second time here, on a throwaway instance, so it must give the same
        // result on each call. Values set by other Configure calls never reach the HttpClient.
        configure(tmpOptions);
        var sanitizedApiKey = new string(tmpOptions.ApiKey.Trim().Where(c => c <= 127).ToArray());
        var sanitizedHubUrl = new string(tmpOptions.HubUrl.Trim().Where(c => c <= 127).ToArray());

        // Named HttpClient for the SyncHub service
        services.AddHttpClient("SyncHub", client =>
        {
            client.BaseAddress = new Uri(sanitizedHubUrl.TrimEnd('/') + "/");
            client.DefaultRequestHeaders.Add("X-Api-Key", sanitizedApiKey);
            client.Timeout = TimeSpan.FromSeconds(30);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None
            }
        });

        services.AddSingleton<SyncSaveChangesInterceptor>();

        services.AddSingleton<SyncStatusProvider>();
        // This is a forwarding registration, so the interface and the concrete type resolve to one
        // shared instance.
        services.AddSingleton<Services.ISyncStatusProvider>(sp =>
            sp.GetRequiredService<SyncStatusProvider>());

        services.AddSingleton<ISyncHubClient, SyncHubClient>();

        services.AddSingleton<IPullApplicator, PullApplicator>();

        // SyncAgent runs as hosted service only — no duplicate instance
        services.AddSingleton<SyncAgent>();
        services.AddHostedService(sp => sp.GetRequiredService<SyncAgent>());

        return services;
    }
}
