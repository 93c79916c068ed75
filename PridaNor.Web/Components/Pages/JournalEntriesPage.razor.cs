using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// Route component for the JournalEntriesPage page.
/// </summary>
[Route("/journals")]
public partial class JournalEntriesPage : ComponentBase
{
    /// <summary>
    /// Gets or sets the navigation manager.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Gets or sets the journal entry repository.
    /// </summary>
    [Inject]
    private IRepository<JournalEntry> JournalRepo { get; set; } = null!;

    /// <summary>
    /// Indicates whether the data is still loading.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The search string used to filter entries.
    /// </summary>
    private string _searchString = string.Empty;

    /// <summary>
    /// The full list of journal entries.
    /// </summary>
    private List<JournalEntry> _entries = [];

    /// <summary>
    /// Gets the filtered list of entries based on the current search string.
    /// </summary>
    private IEnumerable<JournalEntry> FilteredEntries =>
        string.IsNullOrWhiteSpace(_searchString)
            ? _entries
            : _entries.Where(e =>
                e.EntryNumber?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                e.Description?.Contains(_searchString, StringComparison.OrdinalIgnoreCase) == true ||
                e.Status.ToString().Contains(_searchString, StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // If GetAllAsync throws, _entries stays the empty list it started as.
        try
        {
            // The whole set is fetched and filtered in memory, so search cost grows with the total
            // number of entries.
            var entries = await JournalRepo.GetAllAsync();
            // Sorted once here so the filtered view keeps newest-first order without re-sorting on
            // every keystroke; entries sharing a date keep no guaranteed order.
            _entries = entries.OrderByDescending(e => e.Date).ToList();
        }
        finally
        {
            // Clearing the flag in finally means a failed load still swaps the progress bar for
            // the table, which then shows the empty list and its "No journal entries found."
            // message instead of spinning forever.
            _loading = false;
        }
    }

    /// <summary>
    /// Returns the MudBlazor color associated with a journal entry status.
    /// </summary>
    /// <param name="status">The journal entry status.</param>
    /// <returns>A MudBlazor <see cref="Color"/> value.</returns>
    private Color GetStatusColor(JournalEntryStatus status) => status switch
    {
        JournalEntryStatus.Posted => Color.Success,
        JournalEntryStatus.Draft => Color.Warning,
        JournalEntryStatus.Reversed => Color.Error,
        _ => Color.Default
    };
}
