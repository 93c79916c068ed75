// Stands in for the maker's app-bridge library (Quaverix.AppBridge): service registration.
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.AppBridge;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The bridge has nothing of its own to register: the app supplies the publisher and the
    /// processor that reads its queue, and adds handlers with <see cref="AddIntegrationEventHandler{THandler}"/>.
    /// </summary>
    public static IServiceCollection AddAppBridge(this IServiceCollection services) => services;

    /// <summary>Registers a handler, scoped, as one of the <see cref="IIntegrationEventHandler"/>s.</summary>
    public static IServiceCollection AddIntegrationEventHandler<THandler>(this IServiceCollection services)
        where THandler : class, IIntegrationEventHandler
        => services.AddScoped<IIntegrationEventHandler, THandler>();
}
