// Stands in for Microsoft.AspNetCore.Components.WebView.Maui.RootComponent: a component type rendered
// into the element that Selector matches on the host page.
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
    public IDictionary<string, object?>? Parameters { get; set; }

    internal Task AddToWebViewManagerAsync(WebViewManager manager)
    {
        var parameters = Parameters == null ? ParameterView.Empty : ParameterView.FromDictionary(Parameters);
        return manager.AddRootComponentAsync(ComponentType!, Selector!, parameters);
    }
}
