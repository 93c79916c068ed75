// Stands in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView. MAUI has no Linux head,
// so instead of a native web view this one serves the host page over HTTP (HttpWebViewManager) for
// any browser to show; Start is what the missing platform handler would do.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    private HttpWebViewManager? _manager;

    public string? HostPage { get; set; }
    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    /// <summary>
    /// Serves the host page on http://127.0.0.1:<paramref name="port"/>/ with the app's services,
    /// adds the root components and returns the address.
    /// </summary>
    public async Task<Uri> StartAsync(IServiceProvider services, int port)
    {
        var hostPage = HostPage ?? "wwwroot/index.html";
        var contentRoot = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? "");
        _manager = new HttpWebViewManager(services, new Uri($"http://127.0.0.1:{port}/"), contentRoot, Path.GetFileName(hostPage));
        _manager.Navigate("/");
        foreach (var component in RootComponents)
            await component.AddToWebViewManagerAsync(_manager);
        _manager.Listen();
        return _manager.BaseUri;
    }

    public async Task StopAsync()
    {
        if (_manager != null) await _manager.DisposeAsync();
        _manager = null;
    }
}
