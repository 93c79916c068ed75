/*
 * Registers MediatR on the service collection and returns that same collection so calls can chain.
 */
using System.Reflection;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace PridaNor.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddMediatR(cfg =>
        {
            // Scans the assembly containing this code, so handlers declared here need no
            // individual registration.
            cfg.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly());
        });
        return services;
    }
}
