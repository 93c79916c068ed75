// Stands in for the platform WebViewManager that MAUI's BlazorWebView handler creates (WebView2,
// WKWebView, Android WebView). It serves the app over HttpListener and carries the Blazor IPC
// messages over a WebSocket that a script in the host page exposes as window.external.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>
/// Listen starts one accept loop on the listener and hands each request to its own task, where
/// HandleAsync routes it: WebSocket requests on the bridge path go to BridgeAsync, and every other
/// request goes to Serve. Serve answers from the base class's content lookup and injects the bridge
/// script into HTML responses. BridgeAsync passes each complete message, decoded as UTF-8, to
/// MessageReceived. It also points _outgoing at a fresh channel, so SendMessage reaches only the
/// most recently connected page. DisposeAsyncCore cancels the _stopping token first, which ends the
/// accept loop, the send loops and the socket reads, and makes HandleAsync swallow any error raised
/// during shutdown.
/// </summary>
internal sealed class HttpWebViewManager : WebViewManager
{
    private const string BridgePath = "/_webview";

    // Defines window.external.sendMessage/receiveMessage (what blazor.webview.js talks to) over a
    // WebSocket, queueing until it opens, then starts Blazor (the host page has autostart="false").
    private const string BridgeScript = """
        <script>
        (() => {
            const pending = [], handlers = [];
            const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webview');
            socket.onopen = () => { while (pending.length) socket.send(pending.shift()); };
            socket.onmessage = e => handlers.forEach(h => h(e.data));
            window.external.sendMessage = m => socket.readyState === WebSocket.OPEN ? socket.send(m) : pending.push(m);
            window.external.receiveMessage = h => handlers.push(h);
            document.addEventListener('DOMContentLoaded', () => Blazor.start());
        })();
        </script>
        """;

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stopping = new();
    private Channel<string>? _outgoing;

    public HttpWebViewManager(IServiceProvider services, Uri baseUri, string contentRoot, string hostPage)
        : base(services, Dispatcher.CreateDefault(), baseUri,
            Directory.Exists(contentRoot) ? new PhysicalFileProvider(contentRoot) : new NullFileProvider(),
            new JSComponentConfigurationStore(), hostPage)
    {
        BaseUri = baseUri;
        _listener.Prefixes.Add(baseUri.AbsoluteUri);
    }

    public Uri BaseUri { get; }

    public void Listen()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch when (_stopping.IsCancellationRequested) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    // The browser navigates by itself; there is no native view to steer.
    protected override void NavigateCore(Uri absoluteUri) { }

    protected override void SendMessage(string message) => _outgoing?.Writer.TryWrite(message);

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest && context.Request.Url!.AbsolutePath == BridgePath)
                await BridgeAsync(context);
            else
                Serve(context);
        }
        catch (Exception) when (_stopping.IsCancellationRequested) { }
        catch (HttpListenerException) { }
        catch (WebSocketException) { }
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        var url = context.Request.Url!.GetLeftPart(UriPartial.Path);
        // Paths without a file extension are app routes, answered with the host page.
        var allowFallback = !Path.GetFileName(context.Request.Url.AbsolutePath).Contains('.');
        if (!TryGetResponseContent(url, allowFallback, out var status, out var statusMessage, out var content, out var headers))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        response.StatusCode = status;
        response.StatusDescription = statusMessage;
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
            response.Headers[name] = value;
        }
        using (content)
        {
            if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                var html = new StreamReader(content).ReadToEnd();
                var head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                html = head < 0 ? BridgeScript + html : html.Insert(head, BridgeScript);
                var bytes = Encoding.UTF8.GetBytes(html);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes);
            }
            else
            {
                content.CopyTo(response.OutputStream);
            }
        }
        response.Close();
    }

    private async Task BridgeAsync(HttpListenerContext context)
    {
        // Only the page served from here may drive the app.
        if (context.Request.Headers["Origin"] != BaseUri.GetLeftPart(UriPartial.Authority))
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return;
        }
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var outgoing = Channel.CreateUnbounded<string>();
        // The latest page gets the messages; WebViewManager serves one page at a time.
        _outgoing = outgoing;
        var sending = Task.Run(async () =>
        {
            await foreach (var message in outgoing.Reader.ReadAllAsync(_stopping.Token))
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, _stopping.Token);
        });

        var buffer = new byte[16 * 1024];
        var received = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, _stopping.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                received.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                MessageReceived(context.Request.Url!, Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length));
                received.SetLength(0);
            }
        }
        finally
        {
            outgoing.Writer.TryComplete();
            Interlocked.CompareExchange(ref _outgoing, null, outgoing);
            socket.Dispose();
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        _stopping.Cancel();
        _listener.Close();
        // Disposing components may call into the page; a page that has gone never answers.
        try { await base.DisposeAsyncCore().AsTask().WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { }
    }
}
