/*
 * Exercises sign-in, registration and the licence redirect through the login page and the main
 * layout. Signed-out tests start without a session and on /login, so an address ending in /
 * afterwards shows that success navigated to the dashboard. The signed-in test relies on the
 * base's default session and on the refused licence.
 */
using Bunit;
using Xunit;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Services;
using PridaNor.Web.Auth;
using PridaNor.Web.Components.Layout;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Web;

public class SignedOutPageTests : WebTestBase
{
    /// <summary>
    /// Navigating to /login in the constructor gives every test the same starting address to
    /// compare against.
    /// </summary>
    public SignedOutPageTests() : base(signedIn: false) => Get<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/login");

    [Fact]
    public async Task Register_signs_the_new_user_in_and_opens_the_dashboard_but_not_with_an_empty_name()
    {
        var cut = Render<LoginPage>();
        Click(cut, "New user? Create Account");
        Type(cut, "Email", "new@example.sg");
        Type(cut, "Phone", "+65 9123 4567");
        Type(cut, "PIN", "2468");
        // With the name empty, validation shows the required message and keeps Register disabled.
        Validate(cut);
        Assert.Contains("Full name is required", cut.Markup);
        Assert.True(Button(cut, "Register").HasAttribute("disabled"));

        Type(cut, "Full Name", "Tan Mei Ling");
        Click(cut, "Register");

        cut.WaitForAssertion(() => Assert.Equal("new@example.sg", Get<ISessionStore>().Email));
        Assert.EndsWith("/", Uri);
        // The authentication state provider must report the new user as authenticated too, not
        // only the session store.
        Assert.True((await Get<LocalAuthenticationStateProvider>().GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task Sign_in_with_the_right_pin_opens_the_dashboard_and_a_wrong_pin_stays_on_the_form()
    {
        // Registering and then logging out leaves a known account with PIN 1234 and no active
        // session.
        Assert.True((await Get<IAuthenticationService>().RegisterAsync("owner@example.sg", "91234567", "1234", "Owner")).IsSuccess);
        await Get<IAuthenticationService>().LogoutAsync();
        var cut = Render<LoginPage>();
        Type(cut, "Email", "owner@example.sg");
        Type(cut, "PIN", "9999");
        Click(cut, "Sign In");
        cut.WaitForAssertion(() => Assert.Contains("Invalid email or PIN.", Snacks));
        Assert.False(Get<ISessionStore>().IsAuthenticated);
        // A wrong PIN leaves the session unauthenticated and the address unchanged.
        Assert.EndsWith("/login", Uri);

        Type(cut, "PIN", "1234");
        Click(cut, "Sign In");
        cut.WaitForAssertion(() => Assert.True(Get<ISessionStore>().IsAuthenticated));
        Assert.EndsWith("/", Uri);
    }
}

public class SignedInPageTests : WebTestBase
{
    [Fact]
    public void The_layout_sends_the_user_to_the_licence_page_while_the_licence_is_refused()
    {
        // The signed-in layout redirects because the licence check refuses.
        var cut = Render<MainLayout>();
        cut.WaitForAssertion(() => Assert.EndsWith("/license", Uri));
    }
}
