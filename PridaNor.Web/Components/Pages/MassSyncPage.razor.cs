/*
 * Renders a settings and status page for a sync hub, building its whole UI by hand with a
 * RenderTreeBuilder and MudBlazor components. OnInitializedAsync first takes the hub URL and API
 * key from stored company settings, falling back to the bound sync options. It then copies the
 * read-only options into fields and reads outbox and meta tables from the local SQLite database.
 * Button handlers change the private fields (busy flags, connection flag, counts, table list), and
 * the render methods read them back, so every visible value passes through those fields. Setting
 * changes are only staged by the helper methods and reach the database once the caller runs
 * SaveChangesAsync on the shared context.
 */
namespace PridaNor.Web.Components.Pages;

using System.Data.Common;

using MudBlazor;

using Quaverix.SyncClient;
using Quaverix.SyncClient.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Microsoft.Data.Sqlite;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// Page component served at this route. All of its markup comes from BuildRenderTree and the Render
/// helpers, and all of its state lives in the instance fields below.
/// </summary>
[Route("/integrations/masssync")]
public class MassSyncPage : ComponentBase
{
    /// <summary>
    /// Icon values passed as the StartIcon or AdornmentIcon parameters of the buttons and text
    /// fields below.
    /// </summary>
    private const string CloudIcon = Icons.Material.Filled.Cloud;
    private const string KeyIcon = Icons.Material.Filled.Key;
    private const string SaveIcon = Icons.Material.Filled.Save;
    private const string CheckIcon = Icons.Material.Filled.Check;
    private const string SchemaIcon = Icons.Material.Filled.Schema;
    private const string LinkOffIcon = Icons.Material.Filled.LinkOff;
    private const string SyncIcon = Icons.Material.Filled.Sync;
    private const string RefreshIcon = Icons.Material.Filled.Refresh;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Used only to look up the sync agent when Sync Now is clicked, through GetService, which
    /// returns null rather than throwing when nothing is registered.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    /// <summary>
    /// Serves two roles: EF Core queries and saves of company settings, and the source of the
    /// connection string for the raw SQLite reads in LoadStatusAsync.
    /// </summary>
    [Inject] private PridaNor.Infrastructure.Persistence.PridaNorDbContext DbContext { get; set; } = null!;
    /// <summary>
    /// Bound sync options supply the fallback hub URL and key, and the intervals, database path and
    /// skip-field map shown on the page.
    /// </summary>
    [Inject] private Microsoft.Extensions.Options.IOptions<SyncClientOptions> SyncOptions { get; set; } = null!;

    /// <summary>
    /// Busy flags for the three long-running actions. While a flag is true it disables its button
    /// and swaps the label, and its handler resets it once the work ends.
    /// </summary>
    private bool _testing;
    private bool _loadingSchema;
    private bool _syncing;
    /// <summary>
    /// Derived from the inputs rather than measured: it is true when both URL and key are
    /// non-blank, and only Test Connection overwrites it with a heartbeat result. It controls the
    /// Connected chip, the Disconnect button and Sync Now.
    /// </summary>
    private bool _isConnected;
    private int _pendingCount;
    private int _pushedCount;
    /// <summary>
    /// Holds timestamps already formatted for display; null renders as Never.
    /// </summary>
    private string? _lastPush;
    private string? _lastPull;
    /// <summary>
    /// Stays null until a schema load succeeds with a recognised shape. Null hides the tables
    /// section entirely, while an empty list still shows it with a count of 0.
    /// </summary>
    private IReadOnlyList<string>? _syncableTables;

    /// <summary>
    /// Starts true so the first render shows only the title and a progress bar. OnInitializedAsync
    /// clears it in a finally block, so the page leaves the loading state even if initialization
    /// throws.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// _hubUrl and _apiKey are two-way bound to the input fields. The other strings are display
    /// copies of option values.
    /// </summary>
    private string _hubUrl = "";
    private string _apiKey = "";
    private string _syncInterval = "";
    private string _heartbeatInterval = "";
    private string _dbPath = "";
    /// <summary>
    /// Maps a table name to its skipped field names and is replaced with the options map at
    /// startup. An empty map hides the skipped-fields list.
    /// </summary>
    private Dictionary<string, HashSet<string>> _skipFields = new();
    /// <summary>
    /// Holds the rows for the outbox table, refilled in place by LoadStatusAsync and passed to the
    /// table as its Items.
    /// </summary>
    private List<OutboxRow> _recentEntries = new();

    /// <summary>
    /// Emits the page top to bottom: the title, then either a loading bar or up to five MudPaper
    /// sections, each filled by one Render helper passed as ChildContent. The integers passed to
    /// the builder calls are sequence numbers that Blazor uses to diff one render against the next,
    /// so each stays a fixed literal tied to its source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "MassSync Hub")));
        builder.CloseComponent();

        // Returning here skips every section, so none of the handlers behind them can be clicked
        // until initialization finishes.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(5);
            builder.AddComponentParameter(6, "Color", Color.Primary);
            builder.AddComponentParameter(7, "Indeterminate", true);
            builder.AddComponentParameter(8, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Elevation", 2);
        builder.AddComponentParameter(11, "Class", "pa-6 mb-4");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderConnectionSettings);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(105);
        builder.AddComponentParameter(106, "Elevation", 2);
        builder.AddComponentParameter(107, "Class", "pa-6 mb-4");
        builder.AddComponentParameter(108, "ChildContent", (RenderFragment)RenderSyncStatus);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(220);
        builder.AddComponentParameter(221, "Elevation", 2);
        builder.AddComponentParameter(222, "Class", "pa-6 mb-4");
        builder.AddComponentParameter(223, "ChildContent", (RenderFragment)RenderSyncConfiguration);
        builder.CloseComponent();

        // The schema section appears only after a schema load has assigned the list.
        if (_syncableTables != null)
        {
            builder.OpenComponent<MudPaper>(277);
            builder.AddComponentParameter(278, "Elevation", 2);
            builder.AddComponentParameter(279, "Class", "pa-6 mb-4");
            builder.AddComponentParameter(280, "ChildContent", (RenderFragment)RenderSyncableTables);
            builder.CloseComponent();
        }

        // This is the last section, so its class leaves out the bottom margin the other sections
        // use.
        builder.OpenComponent<MudPaper>(302);
        builder.AddComponentParameter(303, "Elevation", 2);
        builder.AddComponentParameter(304, "Class", "pa-6");
        builder.AddComponentParameter(305, "ChildContent", (RenderFragment)RenderRecentEntries);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the header with an optional Connected chip, the two bound input fields, the action
    /// buttons, and a note that URL and key changes need a restart.
    /// </summary>
    private void RenderConnectionSettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(13);
        builder.AddComponentParameter(14, "Row", true);
        builder.AddComponentParameter(15, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(16, "Class", "mb-3");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(18);
            header.AddComponentParameter(19, "Typo", Typo.h6);
            header.AddComponentParameter(20, "ChildContent", (RenderFragment)(t => t.AddContent(21, "Connection Settings")));
            header.CloseComponent();
            header.OpenComponent<MudSpacer>(23);
            header.CloseComponent();
            if (_isConnected)
            {
                header.OpenComponent<MudChip<string>>(24);
                header.AddComponentParameter(25, "Color", (Color?)Color.Success);
                header.AddComponentParameter(26, "Size", (Size?)Size.Small);
                header.AddComponentParameter(27, "ChildContent", (RenderFragment)(t => t.AddContent(28, "Connected")));
                header.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(30);
        builder.AddComponentParameter(31, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(33);
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(35);
            grid.AddComponentParameter(36, "xs", 12);
            grid.AddComponentParameter(37, "md", 6);
            grid.AddComponentParameter(38, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(39);
                item.AddComponentParameter(40, "Label", "Hub URL");
                item.AddComponentParameter(41, "Variant", Variant.Outlined);
                item.AddComponentParameter(42, "Placeholder", "https://sync-hub.example");
                item.AddComponentParameter(43, "Adornment", Adornment.Start);
                item.AddComponentParameter(44, "AdornmentIcon", CloudIcon);
                item.AddComponentParameter(45, "Value", _hubUrl);
                // ValueChanged writes the entered text into _hubUrl. Because the callback is
                // created with this page as receiver, the page re-renders afterwards and
                // re-evaluates the Save button's Disabled state.
                item.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _hubUrl = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(48);
            grid.AddComponentParameter(49, "xs", 12);
            grid.AddComponentParameter(50, "md", 6);
            grid.AddComponentParameter(51, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(52);
                item.AddComponentParameter(53, "Label", "API Key");
                item.AddComponentParameter(54, "Variant", Variant.Outlined);
                // The password input type masks the key on screen only; _apiKey still holds the
                // plain text that is saved and sent.
                item.AddComponentParameter(55, "InputType", InputType.Password);
                item.AddComponentParameter(56, "Adornment", Adornment.Start);
                item.AddComponentParameter(57, "AdornmentIcon", KeyIcon);
                item.AddComponentParameter(58, "Value", _apiKey);
                item.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _apiKey = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(61);
        builder.AddComponentParameter(62, "Row", true);
        builder.AddComponentParameter(63, "Spacing", 2);
        builder.AddComponentParameter(64, "Class", "mt-3");
        builder.AddComponentParameter(65, "ChildContent", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<MudButton>(66);
            buttons.AddComponentParameter(67, "Variant", Variant.Filled);
            buttons.AddComponentParameter(68, "Color", Color.Primary);
            buttons.AddComponentParameter(69, "StartIcon", SaveIcon);
            buttons.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettingsAsync));
            // Save needs only a non-blank URL. A blank API key is still saved, leaving
            // _isConnected false afterwards.
            buttons.AddComponentParameter(71, "Disabled", string.IsNullOrWhiteSpace(_hubUrl));
            buttons.AddComponentParameter(72, "ChildContent", (RenderFragment)(t => t.AddContent(73, "Save Settings")));
            buttons.CloseComponent();

            buttons.OpenComponent<MudButton>(75);
            buttons.AddComponentParameter(76, "Variant", Variant.Filled);
            buttons.AddComponentParameter(77, "Color", Color.Secondary);
            buttons.AddComponentParameter(78, "StartIcon", CheckIcon);
            buttons.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnectionAsync));
            // Test Connection stays enabled with blank fields; its handler checks them and shows a
            // warning instead.
            buttons.AddComponentParameter(80, "Disabled", _testing);
            buttons.AddComponentParameter(81, "ChildContent", (RenderFragment)(t => t.AddContent(82, _testing ? "Testing..." : "Test Connection")));
            buttons.CloseComponent();

            buttons.OpenComponent<MudButton>(84);
            buttons.AddComponentParameter(85, "Variant", Variant.Outlined);
            buttons.AddComponentParameter(86, "Color", Color.Primary);
            buttons.AddComponentParameter(87, "StartIcon", SchemaIcon);
            buttons.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSchemaAsync));
            buttons.AddComponentParameter(89, "Disabled", _loadingSchema);
            buttons.AddComponentParameter(90, "ChildContent", (RenderFragment)(t => t.AddContent(91, _loadingSchema ? "Loading..." : "Get Syncable Tables")));
            buttons.CloseComponent();

            // Disconnect is offered only while the page considers itself connected.
            if (_isConnected)
            {
                buttons.OpenComponent<MudButton>(92);
                buttons.AddComponentParameter(93, "Variant", Variant.Outlined);
                buttons.AddComponentParameter(94, "Color", Color.Error);
                buttons.AddComponentParameter(95, "StartIcon", LinkOffIcon);
                buttons.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DisconnectAsync));
                buttons.AddComponentParameter(97, "ChildContent", (RenderFragment)(t => t.AddContent(98, "Disconnect")));
                buttons.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudAlert>(100);
        builder.AddComponentParameter(101, "Severity", Severity.Info);
        builder.AddComponentParameter(102, "Class", "mt-3");
        builder.AddComponentParameter(103, "ChildContent", (RenderFragment)(t => t.AddContent(104, "Settings are saved locally. Changes to Hub URL or API Key take effect after restarting the app.")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the header with Sync Now and Refresh, then four stat cards driven by _pendingCount,
    /// _pushedCount, _lastPush and _lastPull. Each card spans 6 of 12 grid columns on extra-small
    /// screens and 3 of 12 from small screens upward.
    /// </summary>
    private void RenderSyncStatus(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(109);
        builder.AddComponentParameter(110, "Row", true);
        builder.AddComponentParameter(111, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(112, "Class", "mb-3");
        builder.AddComponentParameter(113, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(114);
            header.AddComponentParameter(115, "Typo", Typo.h6);
            header.AddComponentParameter(116, "ChildContent", (RenderFragment)(t => t.AddContent(117, "Sync Status")));
            header.CloseComponent();
            header.OpenComponent<MudSpacer>(119);
            header.CloseComponent();

            header.OpenComponent<MudButton>(121);
            header.AddComponentParameter(122, "Variant", Variant.Filled);
            header.AddComponentParameter(123, "Color", Color.Primary);
            header.AddComponentParameter(124, "StartIcon", SyncIcon);
            header.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
            // Sync Now is blocked while not connected and while a sync started here is still
            // running, so repeated clicks can't stack triggers from this page.
            header.AddComponentParameter(126, "Disabled", !_isConnected || _syncing);
            header.AddComponentParameter(127, "Size", Size.Small);
            header.AddComponentParameter(128, "ChildContent", (RenderFragment)(t => t.AddContent(129, _syncing ? "Syncing..." : "Sync Now")));
            header.CloseComponent();

            header.OpenComponent<MudButton>(131);
            header.AddComponentParameter(132, "Variant", Variant.Text);
            header.AddComponentParameter(133, "Color", Color.Primary);
            header.AddComponentParameter(134, "StartIcon", RefreshIcon);
            // Refresh re-reads the local database directly and does not trigger a sync.
            header.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStatusAsync));
            header.AddComponentParameter(136, "Size", Size.Small);
            header.AddComponentParameter(137, "ChildContent", (RenderFragment)(t => t.AddContent(138, "Refresh")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(140);
        builder.AddComponentParameter(141, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(143);
        builder.AddComponentParameter(144, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(145);
            grid.AddComponentParameter(146, "xs", 6);
            grid.AddComponentParameter(147, "sm", 3);
            grid.AddComponentParameter(148, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(149);
                item.AddComponentParameter(150, "Elevation", 0);
                item.AddComponentParameter(151, "Class", "pa-3");
                item.AddComponentParameter(152, "Style", "background: #E3F2FD;");
                item.AddComponentParameter(153, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(154);
                    card.AddComponentParameter(155, "Typo", Typo.caption);
                    card.AddComponentParameter(156, "ChildContent", (RenderFragment)(t => t.AddContent(157, "Pending Push")));
                    card.CloseComponent();
                    card.OpenComponent<MudText>(159);
                    card.AddComponentParameter(160, "Typo", Typo.h5);
                    card.AddComponentParameter(161, "ChildContent", (RenderFragment)(t => t.AddContent(162, _pendingCount)));
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(164);
            grid.AddComponentParameter(165, "xs", 6);
            grid.AddComponentParameter(166, "sm", 3);
            grid.AddComponentParameter(167, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(168);
                item.AddComponentParameter(169, "Elevation", 0);
                item.AddComponentParameter(170, "Class", "pa-3");
                item.AddComponentParameter(171, "Style", "background: #E8F5E9;");
                item.AddComponentParameter(172, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(173);
                    card.AddComponentParameter(174, "Typo", Typo.caption);
                    card.AddComponentParameter(175, "ChildContent", (RenderFragment)(t => t.AddContent(176, "Total Pushed")));
                    card.CloseComponent();
                    card.OpenComponent<MudText>(178);
                    card.AddComponentParameter(179, "Typo", Typo.h5);
                    card.AddComponentParameter(180, "ChildContent", (RenderFragment)(t => t.AddContent(181, _pushedCount)));
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(183);
            grid.AddComponentParameter(184, "xs", 6);
            grid.AddComponentParameter(185, "sm", 3);
            grid.AddComponentParameter(186, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(187);
                item.AddComponentParameter(188, "Elevation", 0);
                item.AddComponentParameter(189, "Class", "pa-3");
                item.AddComponentParameter(190, "Style", "background: #FFF3E0;");
                item.AddComponentParameter(191, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(192);
                    card.AddComponentParameter(193, "Typo", Typo.caption);
                    card.AddComponentParameter(194, "ChildContent", (RenderFragment)(t => t.AddContent(195, "Last Push")));
                    card.CloseComponent();
                    card.OpenComponent<MudText>(197);
                    card.AddComponentParameter(198, "Typo", Typo.body1);
                    // Falls back to Never when no push timestamp was read, for example when the
                    // meta table or its key is absent.
                    card.AddComponentParameter(199, "ChildContent", (RenderFragment)(t => t.AddContent(200, _lastPush ?? "Never")));
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(202);
            grid.AddComponentParameter(203, "xs", 6);
            grid.AddComponentParameter(204, "sm", 3);
            grid.AddComponentParameter(205, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(206);
                item.AddComponentParameter(207, "Elevation", 0);
                item.AddComponentParameter(208, "Class", "pa-3");
                item.AddComponentParameter(209, "Style", "background: #F3E5F5;");
                item.AddComponentParameter(210, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudText>(211);
                    card.AddComponentParameter(212, "Typo", Typo.caption);
                    card.AddComponentParameter(213, "ChildContent", (RenderFragment)(t => t.AddContent(214, "Last Pull")));
                    card.CloseComponent();
                    card.OpenComponent<MudText>(216);
                    card.AddComponentParameter(217, "Typo", Typo.body1);
                    card.AddComponentParameter(218, "ChildContent", (RenderFragment)(t => t.AddContent(219, _lastPull ?? "Never")));
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the two intervals and the database path as read-only fields, since they come from
    /// options and this page offers no way to change them. The skip-field map follows when it has
    /// entries.
    /// </summary>
    private void RenderSyncConfiguration(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(224);
        builder.AddComponentParameter(225, "Typo", Typo.h6);
        builder.AddComponentParameter(226, "Class", "mb-3");
        builder.AddComponentParameter(227, "ChildContent", (RenderFragment)(t => t.AddContent(228, "Sync Configuration")));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(230);
        builder.AddComponentParameter(231, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(233);
        builder.AddComponentParameter(234, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(235);
            grid.AddComponentParameter(236, "xs", 12);
            grid.AddComponentParameter(237, "sm", 4);
            grid.AddComponentParameter(238, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(239);
                item.AddComponentParameter(240, "Value", _syncInterval);
                item.AddComponentParameter(241, "Label", "Sync Interval");
                item.AddComponentParameter(242, "Variant", Variant.Outlined);
                item.AddComponentParameter(243, "ReadOnly", true);
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(245);
            grid.AddComponentParameter(246, "xs", 12);
            grid.AddComponentParameter(247, "sm", 4);
            grid.AddComponentParameter(248, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(249);
                item.AddComponentParameter(250, "Value", _heartbeatInterval);
                item.AddComponentParameter(251, "Label", "Heartbeat Interval");
                item.AddComponentParameter(252, "Variant", Variant.Outlined);
                item.AddComponentParameter(253, "ReadOnly", true);
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(255);
            grid.AddComponentParameter(256, "xs", 12);
            grid.AddComponentParameter(257, "sm", 4);
            grid.AddComponentParameter(258, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(259);
                item.AddComponentParameter(260, "Value", _dbPath);
                item.AddComponentParameter(261, "Label", "Database Path");
                item.AddComponentParameter(262, "Variant", Variant.Outlined);
                item.AddComponentParameter(263, "ReadOnly", true);
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // Each map entry becomes one line with the table name in bold and its fields joined by
        // commas. For example, key Orders with fields Notes and Total renders as "Orders: Notes,
        // Total", in the set's enumeration order.
        if (_skipFields.Count > 0)
        {
            builder.OpenComponent<MudText>(264);
            builder.AddComponentParameter(265, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(266, "Class", "mt-3 mb-1");
            builder.AddComponentParameter(267, "ChildContent", (RenderFragment)(t => t.AddContent(268, "Fields Skipped on Pull")));
            builder.CloseComponent();
            foreach (var kv in _skipFields)
            {
                builder.OpenComponent<MudText>(269);
                builder.AddComponentParameter(270, "Typo", Typo.body2);
                builder.AddComponentParameter(271, "ChildContent", (RenderFragment)(line =>
                {
                    line.OpenElement(272, "strong");
                    line.AddContent(273, kv.Key);
                    line.AddContent(274, ":");
                    line.CloseElement();
                    line.AddContent(275, " ");
                    line.AddContent(276, string.Join(", ", kv.Value));
                }));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Called only when _syncableTables is non-null, which is what the null-forgiving operators
    /// below depend on.
    /// </summary>
    private void RenderSyncableTables(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(281);
        builder.AddComponentParameter(282, "Typo", Typo.h6);
        builder.AddComponentParameter(283, "Class", "mb-3");
        builder.AddComponentParameter(284, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(285, "Syncable Tables (");
            t.AddContent(286, _syncableTables!.Count);
            t.AddContent(287, ")");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(289);
        builder.AddComponentParameter(290, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(292);
        builder.AddComponentParameter(293, "Row", true);
        builder.AddComponentParameter(294, "Spacing", 1);
        builder.AddComponentParameter(295, "Wrap", (Wrap?)Wrap.Wrap);
        builder.AddComponentParameter(296, "ChildContent", (RenderFragment)(chips =>
        {
            // One chip per table name, in the order the hub returned them.
            foreach (var table in _syncableTables!)
            {
                chips.OpenComponent<MudChip<string>>(297);
                chips.AddComponentParameter(298, "Size", (Size?)Size.Small);
                chips.AddComponentParameter(299, "Color", (Color?)Color.Primary);
                chips.AddComponentParameter(300, "ChildContent", (RenderFragment)(t => t.AddContent(301, table)));
                chips.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a table of OutboxRow items with a five-column header, a per-row template and a
    /// message for an empty list.
    /// </summary>
    private void RenderRecentEntries(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(306);
        builder.AddComponentParameter(307, "Typo", Typo.h6);
        builder.AddComponentParameter(308, "Class", "mb-3");
        builder.AddComponentParameter(309, "ChildContent", (RenderFragment)(t => t.AddContent(310, "Recent Outbox Entries")));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(312);
        builder.AddComponentParameter(313, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudTable<OutboxRow>>(315);
        builder.AddComponentParameter(316, "Items", _recentEntries);
        builder.AddComponentParameter(317, "Hover", true);
        builder.AddComponentParameter(318, "Dense", true);
        builder.AddComponentParameter(319, "Striped", true);
        builder.AddComponentParameter(320, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(321);
            header.AddComponentParameter(322, "ChildContent", (RenderFragment)(t => t.AddContent(323, "Table")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(325);
            header.AddComponentParameter(326, "ChildContent", (RenderFragment)(t => t.AddContent(327, "Operation")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(329);
            header.AddComponentParameter(330, "ChildContent", (RenderFragment)(t => t.AddContent(331, "Natural Key")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(333);
            header.AddComponentParameter(334, "ChildContent", (RenderFragment)(t => t.AddContent(335, "Updated At")));
            header.CloseComponent();
            header.OpenComponent<MudTh>(337);
            header.AddComponentParameter(338, "ChildContent", (RenderFragment)(t => t.AddContent(339, "Status")));
            header.CloseComponent();
        }));
        // RowTemplate is a RenderFragment of OutboxRow: given a row, it returns the fragment for
        // that row's five cells, and the table invokes it once per item in _recentEntries.
        builder.AddComponentParameter(340, "RowTemplate", (RenderFragment<OutboxRow>)(row => cells =>
        {
            cells.OpenComponent<MudTd>(341);
            cells.AddComponentParameter(342, "ChildContent", (RenderFragment)(t => t.AddContent(343, row.TableName)));
            cells.CloseComponent();

            cells.OpenComponent<MudTd>(345);
            cells.AddComponentParameter(346, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(347);
                cell.AddComponentParameter(348, "Size", (Size?)Size.Small);
                // The operation text picks the chip colour through GetOpColor; operations it does
                // not recognise get the default colour.
                cell.AddComponentParameter(349, "Color", (Color?)GetOpColor(row.Operation));
                cell.AddComponentParameter(350, "ChildContent", (RenderFragment)(t => t.AddContent(351, row.Operation)));
                cell.CloseComponent();
            }));
            cells.CloseComponent();

            cells.OpenComponent<MudTd>(353);
            cells.AddComponentParameter(354, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(355, "code");
                cell.AddContent(356, row.NaturalKey);
                cell.CloseElement();
            }));
            cells.CloseComponent();

            cells.OpenComponent<MudTd>(358);
            // UpdatedAt was already reformatted, or left raw when it failed to parse, by
            // LoadStatusAsync, so it is shown as is.
            cells.AddComponentParameter(359, "ChildContent", (RenderFragment)(t => t.AddContent(360, row.UpdatedAt)));
            cells.CloseComponent();

            cells.OpenComponent<MudTd>(362);
            cells.AddComponentParameter(363, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(364);
                cell.AddComponentParameter(365, "Size", (Size?)Size.Small);
                // Pushed rows get a success-coloured chip and all others a warning-coloured
                // Pending chip.
                cell.AddComponentParameter(366, "Color", (Color?)(row.IsPushed ? Color.Success : Color.Warning));
                cell.AddComponentParameter(367, "ChildContent", (RenderFragment)(t => t.AddContent(368, row.IsPushed ? "Pushed" : "Pending")));
                cell.CloseComponent();
            }));
            cells.CloseComponent();
        }));
        // Shown whenever _recentEntries is empty, which includes the cases where the database file
        // or the outbox table is missing.
        builder.AddComponentParameter(369, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(370);
            empty.AddComponentParameter(371, "Class", "pa-4");
            empty.AddComponentParameter(372, "ChildContent", (RenderFragment)(t => t.AddContent(373, "No outbox entries yet.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once before the loaded page is shown. It loads stored settings, merges them with
    /// options, fills the display fields and then reads status.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Stored values take precedence over options, and a stored empty string still wins.
            // Only null falls through to the option value, meaning no row exists or its Value is
            // null: a row holding "" gives an empty _hubUrl even when options have a URL.
            var savedHubUrl = await GetSettingAsync("MassSync:HubUrl");
            var savedApiKey = await GetSettingAsync("MassSync:ApiKey");
            var opts = SyncOptions.Value;
            _hubUrl = savedHubUrl ?? opts.HubUrl;
            _apiKey = savedApiKey ?? opts.ApiKey;
            // At startup "connected" only means both values are present; no network call is made
            // here.
            _isConnected = !string.IsNullOrWhiteSpace(_apiKey) && !string.IsNullOrWhiteSpace(_hubUrl);
            // The custom format mm\:ss keeps only the minutes and seconds components, with the
            // backslash escaping the colon. For example, 90 seconds shows 01:30, and 1 hour 5
            // minutes shows 05:00.
            _syncInterval = opts.SyncInterval.ToString(@"mm\:ss");
            _heartbeatInterval = opts.HeartbeatInterval.ToString(@"mm\:ss");
            _dbPath = opts.DatabasePath;
            _skipFields = opts.SkipFieldsOnPull;
            // Status is read last. Its own catch reports any failure, and by then the settings
            // above are already assigned.
            await LoadStatusAsync();
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Stages both settings on the shared context, then commits them with a single
    /// SaveChangesAsync. Without that call, the staged adds or updates would never reach the
    /// database.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        await SetSettingAsync("MassSync:HubUrl", _hubUrl);
        await SetSettingAsync("MassSync:ApiKey", _apiKey);
        await DbContext.SaveChangesAsync();
        // Recomputes the presence-based flag from the values just saved. Nothing here reconfigures
        // a running sync, which is why the message asks for a restart.
        _isConnected = !string.IsNullOrWhiteSpace(_apiKey) && !string.IsNullOrWhiteSpace(_hubUrl);
        Snackbar.Add("MassSync settings saved. Restart the app for changes to take effect.", Severity.Success);
    }

    /// <summary>
    /// Sends a heartbeat POST to the hub with a short-lived client and sets _isConnected from the
    /// outcome.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(_hubUrl) || string.IsNullOrWhiteSpace(_apiKey))
        {
            Snackbar.Add("Enter Hub URL and API Key first.", Severity.Warning);
            return;
        }
        _testing = true;
        // StateHasChanged forces a render before the first await, so the button is disabled and
        // reads Testing... during the request. The final reset is rendered when the event callback
        // completes.
        StateHasChanged();
        try
        {
            using var client = CreateHubClient();
            // The body is serialised as JSON with one appVersion property. Any 2xx status counts
            // as success; any other status is reported as a failure with its status code.
            var response = await client.PostAsJsonAsync("api/heartbeat", new { appVersion = "1.0.0" });
            _isConnected = response.IsSuccessStatusCode;
            Snackbar.Add(_isConnected ? "Connection to MassSync Hub successful!" : $"Connection failed: {response.StatusCode}", _isConnected ? Severity.Success : Severity.Error);
        }
        catch (Exception ex)
        {
            // Network errors, the 15-second client timeout and an invalid URL rejected in
            // CreateHubClient all land here, and each marks the page disconnected.
            _isConnected = false;
            Snackbar.Add("Connection failed: " + ex.Message, Severity.Error);
        }
        // Reached on every path after the early return, because both the try and the catch fall
        // through to it.
        _testing = false;
    }

    /// <summary>
    /// Asks the sync agent to run now and re-reads status after a fixed two-second delay. The
    /// counts then show whatever the database holds at that moment.
    /// </summary>
    private async Task SyncNowAsync()
    {
        _syncing = true;
        StateHasChanged();
        try
        {
            // GetService returns null when no SyncAgent is registered, and the message treats that
            // as sync being disabled.
            var agent = ServiceProvider.GetService<SyncAgent>();
            if (agent == null)
            {
                Snackbar.Add("Sync is not enabled — configure Hub URL and API Key first.", Severity.Warning);
                // Reset here because this return skips the reset that follows the catch.
                _syncing = false;
                return;
            }
            agent.TriggerSyncNow();
            await Task.Delay(2000);
            await LoadStatusAsync();
            // The message confirms only that the trigger was sent, not what the sync run did.
            Snackbar.Add("Sync triggered successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Sync failed: " + ex.Message, Severity.Error);
        }
        _syncing = false;
    }

    /// <summary>
    /// Fetches the hub's schema endpoint and extracts table names, accepting three JSON shapes. A
    /// non-success status is reported and leaves the current list unchanged.
    /// </summary>
    private async Task LoadSchemaAsync()
    {
        if (string.IsNullOrWhiteSpace(_hubUrl) || string.IsNullOrWhiteSpace(_apiKey))
        {
            Snackbar.Add("Enter Hub URL and API Key first.", Severity.Warning);
            return;
        }
        _loadingSchema = true;
        StateHasChanged();
        try
        {
            using var client = CreateHubClient();
            var response = await client.GetAsync("api/sync/schema");
            if (response.IsSuccessStatusCode)
            {
                var schemas = await response.Content.ReadFromJsonAsync<JsonElement>();
                // Shape one is a top-level array of strings: ["A","B"] gives A and B. Null
                // elements become empty strings and are dropped, while a non-string element makes
                // GetString throw, which the catch reports.
                if (schemas.ValueKind == JsonValueKind.Array)
                {
                    _syncableTables = schemas.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s != "").ToList();
                }
                else if (schemas.TryGetProperty("tables", out var tables))
                {
                    // Shape two is an object with a tables array, such as {"tables":["A"]}. The
                    // TryGetProperty call throws if the root is neither an array nor an object,
                    // for example a bare string, and the catch handles that too.
                    _syncableTables = tables.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s != "").ToList();
                }
                else
                {
                    // Shape three is any other object: the first property whose value is an array
                    // is used and the rest are ignored. If no property is an array,
                    // _syncableTables keeps its earlier value, which may be null.
                    foreach (var prop in schemas.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Array)
                        {
                            _syncableTables = prop.Value.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s != "").ToList();
                            break;
                        }
                    }
                }
                // Counts whatever list is current. For an object with no array property, that is
                // the earlier list's size, or 0 when none was loaded.
                Snackbar.Add($"Loaded {_syncableTables?.Count ?? 0} syncable tables.", Severity.Success);
            }
            else
            {
                Snackbar.Add($"Failed to load schema: {response.StatusCode}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to load schema: " + ex.Message, Severity.Error);
        }
        // Reached after both success and failure, since the catch does not return.
        _loadingSchema = false;
    }

    /// <summary>
    /// Builds a new HttpClient with its own handler on every call. Callers dispose it with using,
    /// and the client built this way also disposes the handler.
    /// </summary>
    private HttpClient CreateHubClient()
    {
        var handler = new SocketsHttpHandler();
        // Trailing slashes are reduced to exactly one, so relative paths are appended instead of
        // replacing the last segment. A URL whose path is /base// becomes /base/, and
        // api/heartbeat then resolves to /base/api/heartbeat. A relative or malformed URL makes
        // the Uri constructor throw.
        var client = new HttpClient(handler) { BaseAddress = new Uri(_hubUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        // Trims surrounding whitespace and keeps only characters with codes up to 127. A key
        // entered as " k1é2 " is sent as "k12".
        var safeKey = new string(_apiKey.Trim().Where(c => c <= 127).ToArray());
        // Sent as the X-Api-Key header on every request made with this client.
        client.DefaultRequestHeaders.Add("X-Api-Key", safeKey);
        return client;
    }

    /// <summary>
    /// Removes both stored settings, commits, then clears the fields. GetSettingAsync will then
    /// return null, so the next initialization falls back to the option values and can come up
    /// connected again if options supply a URL and key.
    /// </summary>
    private async Task DisconnectAsync()
    {
        await RemoveSettingAsync("MassSync:HubUrl");
        await RemoveSettingAsync("MassSync:ApiKey");
        await DbContext.SaveChangesAsync();
        _hubUrl = "";
        _apiKey = "";
        _isConnected = false;
        Snackbar.Add("MassSync disconnected. Restart the app to stop sync.", Severity.Info);
    }

    /// <summary>
    /// Reads outbox counts, last push and pull times, and recent entries from the local database.
    /// Any failure after the file check is reported and leaves partially updated fields.
    /// </summary>
    private async Task LoadStatusAsync()
    {
        // The existence check uses the options path, while the query below opens the EF context's
        // connection string. Status is read only when the options path names an existing file.
        var dbPath = SyncOptions.Value.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            return;

        try
        {
            // Opens its own SqliteConnection with plain SQL instead of going through EF. The
            // connection and each command are disposed at the end of the method by await using.
            await using var conn = new SqliteConnection(DbContext.Database.GetConnectionString());
            await conn.OpenAsync();

            await using var checkCmd = conn.CreateCommand();
            // When _SyncOutbox is absent, ExecuteScalar yields null and the method returns
            // silently, leaving counts, timestamps and entries at their previous values.
            checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='_SyncOutbox'";
            if (await checkCmd.ExecuteScalarAsync() == null) return;

            await using var pendingCmd = conn.CreateCommand();
            // COUNT(*) comes back as a 64-bit integer. Convert.ToInt32 narrows it and throws
            // OverflowException beyond int range, which the catch reports.
            pendingCmd.CommandText = "SELECT COUNT(*) FROM _SyncOutbox WHERE IsPushed = 0";
            _pendingCount = Convert.ToInt32(await pendingCmd.ExecuteScalarAsync());

            await using var pushedCmd = conn.CreateCommand();
            pushedCmd.CommandText = "SELECT COUNT(*) FROM _SyncOutbox WHERE IsPushed = 1";
            _pushedCount = Convert.ToInt32(await pushedCmd.ExecuteScalarAsync());

            _lastPush = await GetMetaAsync(conn, "LastPushTimestamp");
            _lastPull = await GetMetaAsync(conn, "LastPullTimestamp");

            // Timestamps are parsed with the current culture. A parsed value is converted to local
            // time and reformatted day-first with a 24-hour clock, while an unparseable string is
            // shown unchanged. A value with no zone information parses with unspecified kind,
            // which ToLocalTime treats as UTC.
            if (_lastPush is not null && DateTime.TryParse(_lastPush, out var pushedAt))
                _lastPush = pushedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
            if (_lastPull is not null && DateTime.TryParse(_lastPull, out var pulledAt))
                _lastPull = pulledAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

            // The list is cleared before the query, so a failure while reading leaves only the
            // rows read up to that point.
            _recentEntries.Clear();
            await using var recentCmd = conn.CreateCommand();
            // Returns the highest Id first, with at most 50 rows.
            recentCmd.CommandText = "SELECT TableName, NaturalKey, Operation, UpdatedAt, IsPushed FROM _SyncOutbox ORDER BY Id DESC LIMIT 50";
            await using var reader = await recentCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var updatedAt = reader.GetString(3);
                if (DateTime.TryParse(updatedAt, out var parsed))
                    updatedAt = parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                // IsPushed is read as a 64-bit integer, and only exactly 1 counts as pushed; any
                // other value shows as Pending.
                _recentEntries.Add(new OutboxRow(reader.GetString(0), reader.GetString(1), reader.GetString(2), updatedAt, reader.GetInt64(4) == 1));
            }
        }
        catch (Exception ex) { Snackbar.Add($"Error reading the sync status: {ex.Message}", Severity.Error); }
    }

    // ── CompanySetting helpers ──

    private async Task<string?> GetSettingAsync(string key)
        => (await DbContext.CompanySettings.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == key))?.Value;

    /// <summary>
    /// Upserts a setting by key in the change tracker only, and callers must call SaveChangesAsync
    /// afterwards. IgnoreQueryFilters bypasses any global query filters on the set, so an existing
    /// row is found regardless of them. New rows are created with CompanyId 0.
    /// </summary>
    private async Task SetSettingAsync(string key, string? value)
    {
        var setting = await DbContext.CompanySettings.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == key);
        if (setting is null)
        {
            DbContext.CompanySettings.Add(new PridaNor.Domain.Entities.CompanySetting { Key = key, Value = value, CompanyId = 0 });
        }
        else
        {
            // The tracked entity is changed in place, so EF records it as modified on the next
            // save.
            setting.Value = value;
        }
    }

    /// <summary>
    /// Marks the first row with the key for deletion, and a missing key does nothing. Nothing is
    /// deleted until SaveChangesAsync runs, and with duplicate keys only one row is removed per
    /// call.
    /// </summary>
    private async Task RemoveSettingAsync(string key)
    {
        var setting = await DbContext.CompanySettings.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == key);
        if (setting is not null) DbContext.CompanySettings.Remove(setting);
    }

    private static async Task<string?> GetMetaAsync(SqliteConnection conn, string key)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM _SyncMeta WHERE Key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            var result = await cmd.ExecuteScalarAsync();
            return result as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Matches operation names exactly and case-sensitively: Insert, Update and Delete get their
    /// own colours, and anything else, including lower-case spellings, gets the default.
    /// </summary>
    private static Color GetOpColor(string op) => op switch
    {
        "Insert" => Color.Success,
        "Update" => Color.Info,
        "Delete" => Color.Error,
        _ => Color.Default,
    };

    /// <summary>
    /// Display row for the outbox table. Its positional parameters follow the SELECT column order,
    /// with UpdatedAt already formatted for display and IsPushed converted to bool.
    /// </summary>
    private record OutboxRow(string TableName, string NaturalKey, string Operation, string UpdatedAt, bool IsPushed);
}
