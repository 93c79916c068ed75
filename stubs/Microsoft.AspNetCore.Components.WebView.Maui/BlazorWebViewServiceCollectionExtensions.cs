// Stands in for Microsoft.Extensions.DependencyInjection.BlazorWebViewServiceCollectionExtensions
// (Microsoft.AspNetCore.Components.WebView.Maui): registers the Blazor web view services.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
