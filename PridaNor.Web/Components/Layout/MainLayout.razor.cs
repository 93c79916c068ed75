/*
 * Code-behind for the main layout. On startup it validates the license, sends the user to /license
 * when the license is invalid or any step throws, and sets a grace-period banner when running
 * offline. It then loads the user's companies and starts an update check without waiting for it.
 * Logout and company switching both call the authentication service, then notify the auth state
 * provider so auth-dependent components re-read the user.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Quaverix.UpdateClient;
using Quaverix.UpdateClient.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using PridaNor.Web.Auth;

namespace PridaNor.Web.Components.Layout;

public partial class MainLayout
{
    [Inject] private LocalAuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    private bool _drawerOpen = true;
    /// <summary>
    /// Starts true so the first render happens while validation is still pending. The finally block
    /// clears it on every exit path.
    /// </summary>
    private bool _checkingLicense = true;
    private bool _updateDismissed;
    private bool _forceUpdate;
    private string? _offlineBanner;
    private UpdateManifest? _updateManifest;
    private List<CompanyDto> _companies = [];
    private ErrorBoundary? _errorBoundary;

    [Inject] private ILogger<MainLayout> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IUpdateService UpdateService { get; set; } = default!;
    [Inject] private ILicenseService LicenseService { get; set; } = default!;
    [Inject] private IAuthenticationService AuthService { get; set; } = default!;
    [Inject] private ICurrentUserService CurrentUser { get; set; } = default!;

    /// <summary>
    /// Recover clears the boundary's caught error so its child content renders again. Nothing
    /// happens while the boundary reference is unset.
    /// </summary>
    private void ResetError() => _errorBoundary?.Recover();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var license = await LicenseService.ValidateAsync();
            if (!license.Valid)
            {
                Navigation.NavigateTo("/license");
                _checkingLicense = false;
                return;
            }

            if (license.IsOffline)
            {
                _offlineBanner = $"Offline mode — {license.GraceDaysRemaining} days remaining";
            }

            // Load companies the signed-in user is a member of
            var companies = await AuthService.GetUserCompaniesAsync();
            _companies = companies.ToList();

            // The task is discarded so initialization does not wait on the update server. Failures
            // are swallowed inside CheckForUpdatesAsync.
            _ = CheckForUpdatesAsync();
        }
        catch
        {
            // A failure in license validation or in loading companies is handled the same way as
            // an invalid license.
            Navigation.NavigateTo("/license");
        }
        finally
        {
            _checkingLicense = false;
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var manifest = await UpdateService.CheckForUpdateAsync();
            if (manifest is not null)
            {
                _updateManifest = manifest;
                _forceUpdate = manifest.ForceUpdate;
                // The check finishes outside the lifecycle render, so InvokeAsync runs
                // StateHasChanged on the renderer's context to show the manifest.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { }
    }

    private void ToggleDrawer() => _drawerOpen = !_drawerOpen;

    private async Task Logout()
    {
        await AuthService.LogoutAsync();
        // Notifying before navigating lets cascaded auth state drop the signed-out user.
        AuthStateProvider.NotifyAuthenticationStateChanged();
        Snackbar.Add("Signed out.", Severity.Info);
        Navigation.NavigateTo("/login");
    }

    private async Task OnCompanyChanged(int companyId)
    {
        // Picking the already active company is a no-op, so there is no needless switch or
        // navigation.
        if (companyId == CurrentUser.CompanyId) return;

        var result = await AuthService.SwitchCompanyAsync(companyId);
        if (result.IsSuccess)
        {
            AuthStateProvider.NotifyAuthenticationStateChanged();
            Navigation.NavigateTo("/", forceLoad: false);
        }
        else
        {
            // Falls back to a generic message when the result carries no error text.
            Snackbar.Add(result.Error ?? "Failed to switch company.", Severity.Error);
        }
    }

    private readonly MudTheme _theme = new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#1565C0",
            Secondary = "#00897B",
            AppbarBackground = "#1565C0",
            Background = "#F5F5F5",
            DrawerBackground = "#FFFFFF",
            Surface = "#FFFFFF",
        },
        Typography = new Typography
        {
            Default = new DefaultTypography
            {
                FontFamily = ["Inter", "Helvetica Neue", "Arial", "sans-serif"],
            },
        },
    };
}
