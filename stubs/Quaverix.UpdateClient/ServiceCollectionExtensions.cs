// Stands in for the maker's update-client library (Quaverix.UpdateClient): service registration.
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.UpdateClient;

/// <summary>
/// Registers configured options, a 15-second HTTP update client and licensing.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddQuaverixUpdateClient(this IServiceCollection services, Action<UpdateClientOptions> configure)
    {
        var options = new UpdateClientOptions();
        configure(options);
        services.AddSingleton(options);
        services.AddHttpClient<IUpdateService, UpdateService>(client => client.Timeout = TimeSpan.FromSeconds(15));
        services.AddSingleton<ILicenseService, LicenseService>();
        return services;
    }
}
