/*
 * Tests desktop start-up and the saved sign-in. StartAsync must serve the host page with its
 * bridge script, set the window title, create the database under the data folder and refuse a
 * bridge socket from another origin. A session written by one SessionStore must be read back by a
 * new one until it is cleared.
 */
using System.Net.WebSockets;
using DesktopProgram = PridaNor.Desktop.Program;
using PridaNor.Desktop.Auth;
using Quaverix.SharedSession;
using Xunit;

namespace PridaNor.Tests.Desktop;

// One class, so the tests that point the data folder (XDG_DATA_HOME on Linux) elsewhere never overlap.
public class DesktopStartTests
{
    [Fact]
    public async Task Start_serves_the_host_page_with_the_bridge_and_refuses_foreign_sockets()
    {
        await InTempDataFolder(async data =>
        {
            // The finally stops the web view even when an assertion fails.
            var (window, webView, url) = await DesktopProgram.StartAsync(DesktopProgram.FreePort());
            try
            {
                using var http = new HttpClient { BaseAddress = url };
                // An app route is answered with the host page, bridge script included.
                var page = await http.GetStringAsync("/login");
                Assert.Contains("<div id=\"app\">", page);
                Assert.Contains("window.external.sendMessage", page);
                Assert.Contains("Blazor.start()", page);
                Assert.Contains("Blazor", await http.GetStringAsync("_framework/blazor.webview.js"));
                Assert.Equal("PridaNor", window.Title);
                // The database path shows that the data folder comes from XDG_DATA_HOME, as
                // InTempDataFolder set it.
                Assert.True(File.Exists(Path.Combine(data, "PridaNor", "pridanor.db")));

                using var socket = new ClientWebSocket();
                // An Origin other than the served host must make the handshake to /_webview fail.
                socket.Options.SetRequestHeader("Origin", "http://elsewhere.example");
                var bridge = new Uri("ws://" + url.Authority + "/_webview");
                await Assert.ThrowsAnyAsync<WebSocketException>(() => socket.ConnectAsync(bridge, CancellationToken.None));
            }
            finally
            {
                await webView.StopAsync();
            }
        });
    }

    [Fact]
    public Task Session_survives_a_restart_until_cleared() => InTempDataFolder(_ =>
    {
        var store = new SessionStore(new SharedSessionReader());
        store.SetSession(7, "owner@example.com", "Admin", 3, "Acme");
        store.SetCompany(4, "Beta");

        // A new store over a new reader plays the restart; the later SetCompany has replaced
        // 3/Acme with 4/Beta.
        var restarted = new SessionStore(new SharedSessionReader());
        restarted.RestoreFromPreferences();
        Assert.True(restarted.IsAuthenticated);
        Assert.Equal((7, "owner@example.com", "Admin", 4, "Beta"),
            (restarted.UserId!.Value, restarted.Email, restarted.Role, restarted.CompanyId!.Value, restarted.CompanyName));

        // Clear must also drop the stored copy, since a store restored afterwards is signed out.
        restarted.Clear();
        var afterSignOut = new SessionStore(new SharedSessionReader());
        afterSignOut.RestoreFromPreferences();
        Assert.False(afterSignOut.IsAuthenticated);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Points XDG_DATA_HOME at a new temp folder for one test, then sets the earlier value back;
    /// when that value was null, the variable is removed again.
    /// </summary>
    private static async Task InTempDataFolder(Func<string, Task> test)
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { await test(data); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
