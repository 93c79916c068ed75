using Bunit;
using Xunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Tests.Infrastructure;
using PridaNor.Web.Auth;

namespace PridaNor.Tests.Web;

/// <summary>
/// Pages rendered with the program's services (AddApplication + AddInfrastructure, via InfraFixture)
/// on a temp database that is seeded and has a registered, signed-in user. The licence check in
/// MainLayout is not passed, so pages are rendered directly.
/// </summary>
public abstract class WebTestBase : BunitContext, IAsyncLifetime
{
    protected readonly InfraFixture Fx;

    protected WebTestBase(bool signedIn = true, Action<IServiceCollection>? configure = null, IConfiguration? configuration = null)
    {
        Fx = InfraFixture.CreateAsync(signedIn, configure, configuration).GetAwaiter().GetResult();
        Services.AddFallbackServiceProvider(Fx.Services);
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture; // amounts as 1,090.00
        Services.AddMudServices(o => o.PopoverOptions.CheckForPopoverProvider = false);
        Services.AddScoped(_ => new LocalAuthenticationStateProvider(Fx.Get<ISessionStore>()));
        Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<LocalAuthenticationStateProvider>());
        Services.AddCascadingAuthenticationState().AddAuthorizationCore();
        Services.AddSingleton<IAuthorizationService, DefaultAuthorizationService>(); // over bUnit's placeholder
    }

    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected string Uri => Get<NavigationManager>().Uri;

    protected IEnumerable<string> Snacks => Get<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    /// <summary>Reads through a context of its own, so a read never meets a page's save on the shared one.</summary>
    protected T Fresh<T>(Func<PridaNorDbContext, T> query)
    {
        using var scope = Fx.NewScope();
        return query(scope.ServiceProvider.GetRequiredService<PridaNorDbContext>());
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services can only be disposed asynchronously.
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        await Fx.DisposeAsync();
    }

    /// <summary>Types into the text field with this label or placeholder (keystrokes or blur, as the field listens).</summary>
    protected static void Type(IRenderedComponent<IComponent> cut, string label, string value, int nth = 0)
    {
        OnRenderer(cut, () =>
        {
            var field = cut.FindComponents<MudTextField<string>>().Where(c => c.Instance.Label == label || c.Instance.Placeholder == label).ElementAt(nth);
            var input = field.Find("input,textarea");
            if (field.Instance.Immediate) input.Input(value); else input.Change(value);
        });
    }

    protected static void Number<TValue>(IRenderedComponent<IComponent> cut, string label, string value, int nth = 0) => OnRenderer(cut, () =>
        cut.FindComponents<MudNumericField<TValue>>().Where(c => c.Instance.Label == label).ElementAt(nth).Find("input").Change(value));

    /// <summary>Picks a value in the select with this label, as a click on one of its items does.</summary>
    protected static void Pick<TValue>(IRenderedComponent<IComponent> cut, string label, TValue value, int nth = 0)
    {
        var select = cut.FindComponents<MudSelect<TValue>>().Where(c => c.Instance.Label == label).ElementAt(nth);
        cut.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(value)).GetAwaiter().GetResult();
    }

    protected static void Date(IRenderedComponent<IComponent> cut, string label, DateTime? value)
    {
        var picker = cut.FindComponents<MudDatePicker>().First(c => c.Instance.Label == label);
        cut.InvokeAsync(() => picker.Instance.DateChanged.InvokeAsync(value)).GetAwaiter().GetResult();
    }

    protected static AngleSharp.Dom.IElement Button(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>Clicks the button once it is enabled (forms re-check their fields after a short delay).</summary>
    protected static void Click(IRenderedComponent<IComponent> cut, string text)
    {
        cut.WaitForAssertion(() => Assert.False(Button(cut, text).HasAttribute("disabled")));
        OnRenderer(cut, () => Button(cut, text).Click());
    }

    /// <summary>Finds and acts in one step on the renderer's thread, so no re-render (a form's delayed
    /// validation, say) comes between finding an element and firing its event.</summary>
    internal static void OnRenderer(IRenderedComponent<IComponent> cut, Action act) =>
        cut.InvokeAsync(act).GetAwaiter().GetResult();

    /// <summary>Validates every form on the page now, as MudForm does after its delay.</summary>
    protected static void Validate(IRenderedComponent<IComponent> cut)
    {
        foreach (var form in cut.FindComponents<MudForm>())
            cut.InvokeAsync(form.Instance.ValidateAsync).GetAwaiter().GetResult();
    }
}
