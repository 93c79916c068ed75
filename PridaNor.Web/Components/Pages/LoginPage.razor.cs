/*
 * Shows the /login page as one centred card that holds either a sign-in form or a registration
 * form, depending on _isRegistering, and uses MudBlazor components built by hand in a render tree.
 * BuildRenderTree draws the outer container, the card and the titles, then hands the same builder
 * to BuildLoginForm or BuildRegisterForm. Both forms bind to the same _email and _pin fields, so
 * values typed on one form are still there after switching. Submitting calls the authentication
 * service; on success the auth state provider is notified before navigating to the root, and on
 * failure the service's error is shown in a snackbar. A shared _processing flag disables the
 * visible submit button and shows a spinner while a request is in progress.
 */
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Web.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

[Microsoft.AspNetCore.Components.Layout(typeof(PridaNor.Web.Components.Layout.EmptyLayout))]
[Microsoft.AspNetCore.Components.Route("/login")]
public class LoginPage : ComponentBase {
    /// <summary>
    /// The four services are filled by property injection before the first render, so none of them
    /// can be used in a constructor.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Navigation { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IAuthenticationService AuthService { get; set; } = default!;
    /// <summary>
    /// Injected as its concrete type because Login and Register call its parameterless
    /// NotifyAuthenticationStateChanged.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private LocalAuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    /// <summary>
    /// Each form reference is set by the reference capture in its build method whenever that form
    /// is rendered.
    /// </summary>
    private MudForm _loginForm = default!;
    private MudForm _registerForm = default!;
    /// <summary>
    /// Each validity flag is written only by its form's IsValidChanged callback and read to enable
    /// that form's submit button.
    /// </summary>
    private bool _loginValid;
    private bool _registerValid;
    /// <summary>
    /// True from the start of a Login or Register call until its finally block, whether the call
    /// succeeds, fails or throws.
    /// </summary>
    private bool _processing;
    private bool _isRegistering;

    /// <summary>
    /// _email and _pin are used by both forms, while _fullName and _phone appear only on the
    /// registration form.
    /// </summary>
    private string _email = "";
    private string _pin = "";
    private string _fullName = "";
    private string _phone = "";

    /// <summary>
    /// Blazor's diff matches frames by their literal sequence numbers. The login branch uses 90–138
    /// and the registration branch uses 25–89, so switching forms replaces the frames instead of
    /// patching one form into the other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(2, "Class", "d-flex align-center justify-center");
        builder.AddComponentParameter(3, "Style", "min-height: 100vh;");
        // ChildContent is passed as a RenderFragment lambda, and each nested lambda gets the
        // builder for that component's content.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(container => {
            container.OpenComponent<MudPaper>(5);
            container.AddComponentParameter(6, "Elevation", 4);
            container.AddComponentParameter(7, "Class", "pa-8");
            container.AddComponentParameter(8, "Style", "width: 100%; max-width: 450px;");
            container.AddAttribute(9, "ChildContent", (RenderFragment)(paper => {
                paper.OpenComponent<MudText>(10);
                paper.AddComponentParameter(11, "Typo", Typo.h4);
                paper.AddComponentParameter(12, "Align", Align.Center);
                paper.AddComponentParameter(13, "Class", "mb-2");
                paper.AddComponentParameter(14, "Color", Color.Primary);
                paper.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "PridaNor")));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(18);
                paper.AddComponentParameter(19, "Typo", Typo.subtitle1);
                paper.AddComponentParameter(20, "Align", Align.Center);
                paper.AddComponentParameter(21, "Class", "mb-6");
                paper.AddComponentParameter(22, "Color", Color.Secondary);
                paper.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Singapore SME Accounting")));
                paper.CloseComponent();

                // Re-checked on every render. The text buttons flip this flag, and the page
                // renders again after their EventCallback completes.
                if (_isRegistering) {
                    BuildRegisterForm(paper);
                } else {
                    BuildLoginForm(paper);
                }
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildRegisterForm(RenderTreeBuilder builder) {
        builder.OpenComponent<MudText>(25);
        builder.AddComponentParameter(26, "Typo", Typo.h6);
        builder.AddComponentParameter(27, "Class", "mb-4");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Create Account")));
        builder.CloseComponent();

        builder.OpenComponent<MudForm>(31);
        // Two-way binding is written out by hand: IsValid sends the stored value down, and
        // IsValidChanged stores the form's new validity.
        builder.AddComponentParameter(32, "IsValid", _registerValid);
        // The callback is created with this as receiver, so the page re-renders after it runs, and
        // the button's Disabled value is computed again.
        builder.AddComponentParameter(33, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _registerValid = value));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(form => {
            form.OpenComponent<MudStack>(35);
            form.AddComponentParameter(36, "Spacing", 3);
            form.AddAttribute(37, "ChildContent", (RenderFragment)(stack => {
                stack.OpenComponent<MudTextField<string>>(38);
                stack.AddComponentParameter(39, "Label", "Full Name");
                stack.AddComponentParameter(40, "Required", true);
                stack.AddComponentParameter(41, "RequiredError", "Full name is required");
                stack.AddComponentParameter(42, "Value", _fullName);
                stack.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _fullName = value));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(45);
                stack.AddComponentParameter(46, "Label", "Email");
                stack.AddComponentParameter(47, "Required", true);
                // Only Required is set on the email field here, so an empty value fails
                // validation; InputType.Email only sets the HTML input type.
                stack.AddComponentParameter(48, "InputType", InputType.Email);
                stack.AddComponentParameter(49, "RequiredError", "Email is required");
                stack.AddComponentParameter(50, "Value", _email);
                stack.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(53);
                stack.AddComponentParameter(54, "Label", "Phone");
                stack.AddComponentParameter(55, "Required", true);
                stack.AddComponentParameter(56, "RequiredError", "Phone is required");
                stack.AddComponentParameter(57, "HelperText", "e.g. +65 9123 4567");
                stack.AddComponentParameter(58, "Value", _phone);
                stack.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _phone = value));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(61);
                stack.AddComponentParameter(62, "Label", "PIN");
                stack.AddComponentParameter(63, "Required", true);
                stack.AddComponentParameter(64, "InputType", InputType.Password);
                stack.AddComponentParameter(65, "RequiredError", "PIN is required");
                stack.AddComponentParameter(66, "HelperText", "4-8 digit numeric PIN");
                stack.AddComponentParameter(67, "Value", _pin);
                stack.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(70);
                stack.AddComponentParameter(71, "Variant", Variant.Filled);
                stack.AddComponentParameter(72, "Color", Color.Primary);
                stack.AddComponentParameter(73, "FullWidth", true);
                // Blocks a second submission while one is in progress. For example, after a valid
                // form is clicked, _processing is true, so the button stays disabled until
                // Register's finally block runs.
                stack.AddComponentParameter(74, "Disabled", !_registerValid || _processing);
                // Register takes no arguments, so the Factory overload that ignores the
                // MouseEventArgs is used.
                stack.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Register));
                stack.AddAttribute(76, "ChildContent", (RenderFragment)(button => {
                    // The spinner is drawn before the label only while a request is running; the
                    // label text stays the same.
                    if (_processing) {
                        button.OpenComponent<MudProgressCircular>(77);
                        button.AddComponentParameter(78, "Size", Size.Small);
                        button.AddComponentParameter(79, "Class", "mr-2");
                        button.CloseComponent();
                    }
                    button.AddContent(80, "Register");
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(82);
                stack.AddComponentParameter(83, "Variant", Variant.Text);
                stack.AddComponentParameter(84, "Color", Color.Primary);
                stack.AddComponentParameter(85, "FullWidth", true);
                // Only the mode flag changes. The bound field values stay, so the email and PIN
                // typed here appear on the sign-in form.
                stack.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isRegistering = false; }));
                stack.AddAttribute(87, "ChildContent", (RenderFragment)(button => button.AddContent(88, "Already have an account? Sign In")));
                stack.CloseComponent();
            }));
            form.CloseComponent();
        }));
        // Stores the MudForm instance that was just rendered; it is captured before the form
        // component is closed.
        builder.AddComponentReferenceCapture(89, value => _registerForm = (MudForm)value);
        builder.CloseComponent();
    }

    private void BuildLoginForm(RenderTreeBuilder builder) {
        builder.OpenComponent<MudText>(90);
        builder.AddComponentParameter(91, "Typo", Typo.h6);
        builder.AddComponentParameter(92, "Class", "mb-4");
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(text => text.AddContent(94, "Sign In")));
        builder.CloseComponent();

        builder.OpenComponent<MudForm>(96);
        // The login form has its own validity flag, so validity from the registration form does
        // not enable Sign In.
        builder.AddComponentParameter(97, "IsValid", _loginValid);
        builder.AddComponentParameter(98, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _loginValid = value));
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(form => {
            form.OpenComponent<MudStack>(100);
            form.AddComponentParameter(101, "Spacing", 3);
            form.AddAttribute(102, "ChildContent", (RenderFragment)(stack => {
                stack.OpenComponent<MudTextField<string>>(103);
                stack.AddComponentParameter(104, "Label", "Email");
                stack.AddComponentParameter(105, "Required", true);
                stack.AddComponentParameter(106, "InputType", InputType.Email);
                stack.AddComponentParameter(107, "RequiredError", "Email is required");
                stack.AddComponentParameter(108, "Value", _email);
                stack.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(111);
                stack.AddComponentParameter(112, "Label", "PIN");
                stack.AddComponentParameter(113, "Required", true);
                stack.AddComponentParameter(114, "InputType", InputType.Password);
                stack.AddComponentParameter(115, "RequiredError", "PIN is required");
                stack.AddComponentParameter(116, "Value", _pin);
                stack.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(119);
                stack.AddComponentParameter(120, "Variant", Variant.Filled);
                stack.AddComponentParameter(121, "Color", Color.Primary);
                stack.AddComponentParameter(122, "FullWidth", true);
                // Same guard as the Register button: the form must be valid and no request may be
                // in progress.
                stack.AddComponentParameter(123, "Disabled", !_loginValid || _processing);
                stack.AddComponentParameter(124, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Login));
                stack.AddAttribute(125, "ChildContent", (RenderFragment)(button => {
                    if (_processing) {
                        button.OpenComponent<MudProgressCircular>(126);
                        button.AddComponentParameter(127, "Size", Size.Small);
                        button.AddComponentParameter(128, "Class", "mr-2");
                        button.CloseComponent();
                    }
                    button.AddContent(129, "Sign In");
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(131);
                stack.AddComponentParameter(132, "Variant", Variant.Text);
                stack.AddComponentParameter(133, "Color", Color.Primary);
                stack.AddComponentParameter(134, "FullWidth", true);
                // Switches to the registration form. Email and PIN entered so far are kept and
                // shown there.
                stack.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isRegistering = true; }));
                stack.AddAttribute(136, "ChildContent", (RenderFragment)(button => button.AddContent(137, "New user? Create Account")));
                stack.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(138, value => _loginForm = (MudForm)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Blazor renders once when this handler first yields at the await, which shows the spinner,
    /// and again when it finishes, which clears it.
    /// </summary>
    private async Task Login() {
        _processing = true;
        try {
            // The service returns a result object: IsSuccess selects the branch and Error holds
            // the message for a failure.
            var result = await AuthService.LoginAsync(_email, _pin);
            if (result.IsSuccess) {
                // Authentication state is refreshed before navigating, so the page at the root
                // route sees the new login.
                AuthStateProvider.NotifyAuthenticationStateChanged();
                Navigation.NavigateTo("/");
            } else {
                // Error is assumed to be set whenever IsSuccess is false; the null-forgiving
                // operator only silences the compiler.
                Snackbar.Add(result.Error!, Severity.Error);
            }
        } finally {
            // Runs even if LoginAsync throws, so the button is not left disabled; the exception
            // still propagates after this.
            _processing = false;
        }
    }

    /// <summary>
    /// Follows the same pattern as Login, but passes all four fields in the order email, phone,
    /// PIN, full name.
    /// </summary>
    private async Task Register() {
        _processing = true;
        try {
            var result = await AuthService.RegisterAsync(_email, _phone, _pin, _fullName);
            if (result.IsSuccess) {
                AuthStateProvider.NotifyAuthenticationStateChanged();
                // The success message is queued before navigation and is shown after the page
                // changes.
                Snackbar.Add("Account created!", Severity.Success);
                Navigation.NavigateTo("/");
            } else {
                Snackbar.Add(result.Error!, Severity.Error);
            }
        } finally {
            // Resets the flag on every path, including an exception from RegisterAsync, so the
            // Register button becomes usable again.
            _processing = false;
        }
    }
}
