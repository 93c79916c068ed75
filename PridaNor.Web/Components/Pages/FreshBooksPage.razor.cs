/*
 * Builds the FreshBooks integration page by hand with MudBlazor components, and every user action
 * calls IFreshBooksService. OnInitializedAsync loads the saved settings and, when connected, the
 * recent sync log; until it finishes, only a progress bar renders. While not connected, the page
 * shows a setup form used in this order: save credentials, fetch an authorization URL, paste the
 * returned code, then exchange it. Once connected, it shows sync buttons, the last sync's counts
 * and a history table. The handlers and the render methods share fields such as _settings,
 * _history, _lastResult and the busy flags, and Blazor re-renders after each event callback so the
 * handlers' changes appear.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

[Route("/integrations/freshbooks")]
public class FreshBooksPage : ComponentBase
{
    /// <summary>
    /// The out-of-band redirect URI means the authorization server displays the code to the user
    /// instead of redirecting, which is why the form asks for the code to be pasted. The same value
    /// is sent both when requesting the URL and when exchanging the code, because OAuth expects the
    /// two to match.
    /// </summary>
    private const string RedirectUri = "urn:ietf:wg:oauth:2.0:oob";
    /// <summary>
    /// Maximum number of sync log entries requested each time the history is loaded or refreshed.
    /// </summary>
    private const int HistoryCount = 20;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IFreshBooksService FreshBooksService { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which can happen before OnInitializedAsync finishes
    /// awaiting, shows only the progress bar and not a form with empty settings.
    /// </summary>
    private bool _loading = true;
    private bool _testing;
    /// <summary>
    /// _syncing disables all four sync buttons while any sync runs, and _syncingType picks which
    /// one of them reads "Syncing...".
    /// </summary>
    private bool _syncing;
    private string? _syncingType;
    /// <summary>
    /// Stays null if loading fails. Every render check uses ?. with == true or != true, so a null
    /// here behaves as not connected and shows the setup form.
    /// </summary>
    private FreshBooksSettingsDto? _settings;
    private SyncResultDto? _lastResult;
    /// <summary>
    /// Starts empty, so the table shows its no-records text until a connected load or a sync fills
    /// it.
    /// </summary>
    private IReadOnlyList<IntegrationSyncLogDto> _history = [];
    /// <summary>
    /// These back the manually bound text fields. Edits reach them through ValueChanged callbacks,
    /// and the buttons' Disabled flags are recomputed from them on each render.
    /// </summary>
    private string _clientId = "";
    private string _clientSecret = "";
    private string _authCode = "";
    /// <summary>
    /// Set only by GetAuthUrlAsync; the info alert showing it renders once it is non-blank.
    /// </summary>
    private string? _authUrl;

    protected override async Task OnInitializedAsync()
    {
        // The finally clears _loading even when a service call throws, so the page leaves the
        // progress bar; the exception still propagates.
        try
        {
            var settings = await FreshBooksService.GetSettingsAsync();
            if (settings.IsSuccess)
            {
                _settings = settings.Value;
                // Prefill the setup form with the stored credentials.
                _clientId = _settings.ClientId;
                _clientSecret = _settings.ClientSecret;
            }

            // History is fetched only when connected, because the history section renders only in
            // that state.
            if (_settings?.IsConnected == true)
            {
                _history = await FreshBooksService.GetSyncHistoryAsync(HistoryCount);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveSettingsAsync()
    {
        // Only the client ID and secret carry values; the remaining positional arguments are null
        // and false. _settings is not replaced, so the view stays on the setup form after saving.
        var dto = new FreshBooksSettingsDto(_clientId, _clientSecret, null, null, null, null, false);
        var result = await FreshBooksService.SaveSettingsAsync(dto);
        // A single snackbar reports either outcome: the fixed success text with Success severity,
        // or the service's error text with Error severity.
        Snackbar.Add(
            result.IsSuccess ? "Credentials saved." : result.Error,
            result.IsSuccess ? Severity.Success : Severity.Error);
    }

    private async Task GetAuthUrlAsync()
    {
        // On success the URL is only stored; the next render shows it in an alert below the
        // buttons for the user to open.
        var result = await FreshBooksService.GetAuthorizationUrlAsync(RedirectUri);
        if (result.IsSuccess)
        {
            _authUrl = result.Value;
        }
        else
        {
            Snackbar.Add(result.Error, Severity.Error);
        }
    }

    private async Task ExchangeCodeAsync()
    {
        // The pasted code is sent with the same RedirectUri that was used to request the
        // authorization URL.
        var result = await FreshBooksService.ExchangeAuthCodeAsync(_authCode, RedirectUri);
        if (result.IsSuccess)
        {
            Snackbar.Add("Connected to FreshBooks!", Severity.Success);
            var settings = await FreshBooksService.GetSettingsAsync();
            // The settings are reloaded so IsConnected flips and the next render swaps the setup
            // form for the connected view, with the history of earlier syncs. If the reload fails,
            // the old settings stay and the form remains.
            if (settings.IsSuccess) _settings = settings.Value;
            _history = await FreshBooksService.GetSyncHistoryAsync(HistoryCount);
        }
        else
        {
            Snackbar.Add(result.Error, Severity.Error);
        }
    }

    private async Task TestConnectionAsync()
    {
        // The button's text and disabled state show this flag because Blazor renders once when the
        // handler first yields at the await, then again when it completes. Disabling also stops a
        // second test from starting while one runs.
        _testing = true;
        var result = await FreshBooksService.TestConnectionAsync();
        Snackbar.Add(result.IsSuccess ? "Connection OK!" : result.Error, result.IsSuccess ? Severity.Success : Severity.Error);
        _testing = false;
    }

    private async Task DisconnectAsync()
    {
        await FreshBooksService.DisconnectAsync();
        // The local settings are updated with a record with-expression instead of being reloaded.
        // IsConnected false makes the next render return after the connection section, so history
        // and last result are hidden, and the form reappears with the client ID and secret still
        // in its fields.
        _settings = _settings! with { IsConnected = false, AccessToken = null };
        Snackbar.Add("Disconnected from FreshBooks.", Severity.Info);
    }

    /// <summary>
    /// The type strings come from the labels passed in BuildSyncSection, so the switch cases and
    /// those labels must match exactly. For example, "Invoices" disables all four buttons, and only
    /// the Invoices button reads "Syncing..." until the history reload finishes.
    /// </summary>
    private async Task SyncAsync(string type)
    {
        _syncing = true;
        _syncingType = type;
        // Cleared first so the previous result tiles disappear during the run and stay hidden if
        // this sync fails.
        _lastResult = null;

        Result<SyncResultDto> result;
        switch (type)
        {
            case "Contacts":
                result = await FreshBooksService.SyncContactsAsync();
                break;
            case "Invoices":
                result = await FreshBooksService.SyncInvoicesAsync();
                break;
            case "Expenses":
                result = await FreshBooksService.SyncExpensesAsync();
                break;
            case "Payments":
                result = await FreshBooksService.SyncPaymentsAsync();
                break;
            default:
                // Reached only for a string outside the four button labels.
                throw new ArgumentException("Unknown sync type: " + type);
        }

        if (result.IsSuccess)
        {
            _lastResult = result.Value;
            Snackbar.Add(type + " sync completed.", Severity.Success);
        }
        else
        {
            Snackbar.Add(result.Error, Severity.Error);
        }

        // History is reloaded after both success and failure, so the table reflects whatever the
        // service logged for this run.
        _history = await FreshBooksService.GetSyncHistoryAsync(HistoryCount);
        _syncing = false;
        _syncingType = null;
    }

    /// <summary>
    /// Each helper wraps its output in a region opened at the sequence number given here, so the
    /// diff matches frames correctly even though sections are added conditionally. The early
    /// returns give three states: only the loading bar; only the connection section; or, when
    /// connected, every section.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Typo.h4, "mb-4", "FreshBooks Integration");

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(1);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        AddPaper(builder, 5, "pa-6 mb-4", BuildConnectionSection);

        // Sync buttons, result tiles and history need a live connection.
        if (_settings?.IsConnected != true) return;

        AddPaper(builder, 6, "pa-6 mb-4", BuildSyncSection);

        // Tiles appear only after a successful sync during this page session; page loads and
        // failed syncs leave _lastResult null.
        if (_lastResult is not null)
        {
            AddPaper(builder, 7, "pa-6 mb-4", BuildLastResultSection);
        }

        AddPaper(builder, 8, "pa-6", BuildHistorySection);
    }

    private void BuildConnectionSection(RenderTreeBuilder builder)
    {
        AddSectionHeader(builder, 0, "Connection");

        if (_settings?.IsConnected == true)
        {
            builder.OpenComponent<MudAlert>(1);
            builder.AddComponentParameter(2, "Severity", Severity.Success);
            builder.AddComponentParameter(3, "Class", "mb-3");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Connected to FreshBooks")));
            builder.CloseComponent();

            // _settings is non-null here because the IsConnected check above passed.
            AddText(builder, 5, Typo.body2, "mb-2", $"Account ID: {_settings.AccountId}");

            builder.OpenComponent<MudStack>(6);
            builder.AddComponentParameter(7, "Row", true);
            builder.AddComponentParameter(8, "Spacing", 2);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b =>
            {
                AddButton(b, 0, Variant.Outlined, Color.Primary, Icons.Material.Filled.Check, TestConnectionAsync, _testing,
                    _testing ? "Testing..." : "Test Connection");
                AddButton(b, 1, Variant.Outlined, Color.Error, Icons.Material.Filled.LinkOff, DisconnectAsync, false, "Disconnect");
            }));
            builder.CloseComponent();
            // The return skips the setup form, so the connected view and the setup view never
            // render together.
            return;
        }

        // Widths use the 12-column grid: each field is full width on small screens, and from md up
        // the ID and secret take half (6) and the code takes two-thirds (8).
        builder.OpenComponent<MudGrid>(10);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(b =>
        {
            AddTextField(b, 0, 12, 6, "Client ID", InputType.Text, _clientId, value => _clientId = value);
            AddTextField(b, 1, 12, 6, "Client Secret", InputType.Password, _clientSecret, value => _clientSecret = value);
            AddTextField(b, 2, 12, 8, "Authorization Code (paste from FreshBooks)", InputType.Text, _authCode, value => _authCode = value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(12);
        builder.AddComponentParameter(13, "Row", true);
        builder.AddComponentParameter(14, "Spacing", 2);
        builder.AddComponentParameter(15, "Class", "mt-3");
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(b =>
        {
            // Save and Get Auth URL need a non-blank client ID, and Connect needs a non-blank
            // authorization code; the client secret is not checked.
            AddButton(b, 0, Variant.Filled, Color.Primary, Icons.Material.Filled.Save, SaveSettingsAsync,
                string.IsNullOrWhiteSpace(_clientId), "Save Credentials");
            AddButton(b, 1, Variant.Outlined, Color.Primary, Icons.Material.Filled.OpenInNew, GetAuthUrlAsync,
                string.IsNullOrWhiteSpace(_clientId), "Get Auth URL");
            AddButton(b, 2, Variant.Filled, Color.Secondary, Icons.Material.Filled.Link, ExchangeCodeAsync,
                string.IsNullOrWhiteSpace(_authCode), "Connect");
        }));
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(_authUrl))
        {
            var authUrl = _authUrl;
            builder.OpenComponent<MudAlert>(17);
            builder.AddComponentParameter(18, "Severity", Severity.Info);
            builder.AddComponentParameter(19, "Class", "mt-3");
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b =>
            {
                // AddMarkupContent inserts raw HTML, so the <br> becomes a line break. The URL
                // goes through AddContent, which HTML-encodes it inside the code element.
                b.AddMarkupContent(0, "Open this URL in your browser, authorize, then paste the code above:<br>");
                b.OpenElement(1, "code");
                b.AddContent(2, authUrl);
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    private void BuildSyncSection(RenderTreeBuilder builder)
    {
        AddSectionHeader(builder, 0, "Sync Operations");

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            // Each type string is both the button label suffix and the key that SyncAsync switches
            // on.
            AddSyncButton(b, 0, "Contacts", Icons.Material.Filled.People);
            AddSyncButton(b, 1, "Invoices", Icons.Material.Filled.Receipt);
            AddSyncButton(b, 2, "Expenses", Icons.Material.Filled.ReceiptLong);
            AddSyncButton(b, 3, "Payments", Icons.Material.Filled.Payment);
        }));
        builder.CloseComponent();
    }

    private void BuildLastResultSection(RenderTreeBuilder builder)
    {
        // Non-null because BuildRenderTree calls this only when _lastResult is set; copying it to
        // a local lets the tile lambdas capture it.
        var result = _lastResult!;

        AddSectionHeader(builder, 0, "Last Sync Result");

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            // Each tile gets a count and a background colour string that AddResultTile places into
            // an inline style.
            AddResultTile(b, 0, "Processed", result.RecordsProcessed, "#E3F2FD");
            AddResultTile(b, 1, "Created", result.RecordsCreated, "#E8F5E9");
            AddResultTile(b, 2, "Skipped", result.RecordsSkipped, "#FFF3E0");
            AddResultTile(b, 3, "Failed", result.RecordsFailed, "#FFEBEE");
        }));
        builder.CloseComponent();
    }

    private void BuildHistorySection(RenderTreeBuilder builder)
    {
        AddSectionHeader(builder, 0, "Sync History");

        // MudTable renders RowTemplate once for each item in _history, and NoRecordsContent when
        // the list is empty.
        builder.OpenComponent<MudTable<IntegrationSyncLogDto>>(1);
        builder.AddComponentParameter(2, "Items", _history);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Hover", true);
        builder.AddComponentParameter(5, "Striped", true);
        builder.AddComponentParameter(6, "HeaderContent", (RenderFragment)(b =>
        {
            // The header order must match the order of the cells in RowTemplate: five headers for
            // five cells.
            foreach (var header in new[] { "Type", "Started", "Records", "Created", "Status" })
            {
                b.OpenComponent<MudTh>(0);
                b.AddComponentParameter(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, header)));
                b.CloseComponent();
            }
        }));
        // RenderFragment<T> takes one log and returns the fragment for its row, and every cell
        // closure captures that log.
        builder.AddComponentParameter(7, "RowTemplate", (RenderFragment<IntegrationSyncLogDto>)(log => b =>
        {
            AddCell(b, 0, cell => cell.AddContent(0, log.SyncType));
            // Times are stored in UTC and shown in local time, day first with a 24-hour clock,
            // e.g. 05/03/2025 14:30.
            AddCell(b, 1, cell => cell.AddContent(0, log.SyncStartedAt.ToLocalTime().ToString(AccountingConstants.DateTimeFormat)));
            AddCell(b, 2, cell => cell.AddContent(0, log.RecordsProcessed));
            AddCell(b, 3, cell => cell.AddContent(0, log.RecordsCreated));
            AddCell(b, 4, cell =>
            {
                cell.OpenComponent<MudChip<string>>(0);
                // The chip's colour and text both follow IsSuccess, so a row reads either green
                // Success or red Failed.
                cell.AddComponentParameter(1, "Color", log.IsSuccess ? Color.Success : Color.Error);
                cell.AddComponentParameter(2, "Size", Size.Small);
                cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, log.IsSuccess ? "Success" : "Failed")));
                cell.CloseComponent();
            });
        }));
        builder.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Class", "pa-4");
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No sync history yet.")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opening a region at the caller's sequence number lets inner sequences restart at 0 without
    /// clashing with the caller's frames or with sibling helper calls. That is why call sites can
    /// pass 0, 1, 2 to successive helpers.
    /// </summary>
    private static void AddPaper(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Heading text followed by a divider, both with bottom margin, inside one region.
    /// </summary>
    private static void AddSectionHeader(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        AddText(builder, 0, Typo.h6, "mb-3", title);
        builder.OpenComponent<MudDivider>(1);
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The text is captured by the child fragment and added as encoded content, not markup.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// onClick is wrapped in an EventCallback whose receiver is this component, so the page
    /// re-renders when the handler yields and again when it completes. FullWidth is sent only when
    /// requested, otherwise the button keeps its own default; the skipped sequence number is
    /// harmless.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, Variant variant, Color color, string icon,
        Func<Task> onClick, bool disabled, string text, bool fullWidth = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", color);
        if (fullWidth) builder.AddComponentParameter(3, "FullWidth", true);
        builder.AddComponentParameter(4, "StartIcon", icon);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "Disabled", disabled);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Breakpoints: one button per row at xs (12), two at sm (6) and four at md (3). The lambda
    /// captures type, so each button calls SyncAsync with its own name, and the label changes only
    /// for the button whose type equals _syncingType.
    /// </summary>
    private void AddSyncButton(RenderTreeBuilder builder, int sequence, string type, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
            AddButton(b, 0, Variant.Outlined, Color.Primary, icon, () => SyncAsync(type), _syncing,
                _syncingType == type ? "Syncing..." : "Sync " + type, fullWidth: true)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This gives manual two-way binding: value flows in, and edits come back through setValue.
    /// EventCallback.Factory.Create with this as receiver re-renders the page after each change,
    /// which updates the buttons that depend on the field.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, int xs, int md, string label, InputType inputType,
        string value, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", xs);
        builder.AddComponentParameter(2, "md", md);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTextField<string>>(0);
            b.AddComponentParameter(1, "Label", label);
            b.AddComponentParameter(2, "Variant", Variant.Outlined);
            b.AddComponentParameter(3, "InputType", inputType);
            b.AddComponentParameter(4, "Value", value);
            b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// value is object so AddContent can show any count type. Tiles sit two per row at xs (6) and
    /// four from sm (3).
    /// </summary>
    private static void AddResultTile(RenderTreeBuilder builder, int sequence, string label, object value, string background)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "sm", 3);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudPaper>(0);
            b.AddComponentParameter(1, "Elevation", 0);
            b.AddComponentParameter(2, "Class", "pa-3");
            b.AddComponentParameter(3, "Style", $"background: {background};");
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(0);
                paper.AddComponentParameter(1, "Typo", Typo.caption);
                paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
                paper.CloseComponent();
                paper.OpenComponent<MudText>(3);
                paper.AddComponentParameter(4, "Typo", Typo.h5);
                paper.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, value)));
                paper.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a caller-supplied fragment in a table cell inside its own region, so row templates can
    /// number cells 0 to 4.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
