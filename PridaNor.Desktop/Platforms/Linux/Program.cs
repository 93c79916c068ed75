using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Platform;

namespace PridaNor.Desktop;

/// <summary>
/// The start a MAUI platform head would do; MAUI has none for Linux. The window's web view is
/// served over HTTP (port from PRIDANOR_PORT, else a free one) for a browser to show.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("PRIDANOR_PORT"), out var p) ? p : FreePort();
        var (window, webView, url) = await StartAsync(port);
        Console.WriteLine($"{window.Title} listening on {url}");

        var stopped = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.TrySetResult(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.TrySetResult(); });
        await stopped.Task;
        await webView.StopAsync();
    }

    public static async Task<(Window Window, BlazorWebView WebView, Uri Url)> StartAsync(int port)
    {
        // On Linux GetFolderPath returns "" for a missing folder, and the database would land in the
        // working directory; create the data folder ($XDG_DATA_HOME, default ~/.local/share) first.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        var webView = window.Page!.GetVisualTreeDescendants().OfType<BlazorWebView>().First();
        return (window, webView, await webView.StartAsync(app.Services, port));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
