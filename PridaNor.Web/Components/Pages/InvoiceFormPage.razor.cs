/*
 * Renders a page, built in code from MudBlazor components, for creating or editing one invoice.
 * OnInitializedAsync loads the active accounts, contacts and tax codes for the dropdowns. When an
 * Id is routed, it also loads the invoice with its lines; until loading ends, BuildRenderTree
 * shows only the title and a progress bar. Header fields write straight into _invoice, while line
 * items live in _lines. Each quantity, price or tax change recomputes its line through
 * RecalculateLine, and the totals are summed from _lines on every render. SaveAsync validates
 * through the captured MudForm, copies dates and totals onto the invoice, numbers new ones,
 * commits through the unit of work and then returns to the list for the invoice type.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PridaNor.Shared.Constants;

namespace PridaNor.Web.Components.Pages;

/// <summary>
/// Two routes reach the page: the first carries the type name for a new invoice and leaves Id null,
/// the second binds an integer Id for editing, where TypeStr is not set and the type comes from the
/// loaded invoice.
/// </summary>
[Route("/invoices/new/{TypeStr}")]
[Route("/invoices/{Id:int}")]
public class InvoiceFormPage : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// UnitOfWork commits what InvoiceRepo adds or updates; SaveAsync calls SaveChangesAsync only
    /// after AddAsync or UpdateAsync has run.
    /// </summary>
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;
    [Inject] private IRepository<TaxCode> TaxCodeRepo { get; set; } = null!;
    [Inject] private IRepository<Contact> ContactRepo { get; set; } = null!;
    [Inject] private IRepository<Account> AccountRepo { get; set; } = null!;
    [Inject] private IInvoiceRepository InvoiceRepo { get; set; } = null!;

    /// <summary>
    /// Parsed in OnInitializedAsync; a missing or unparsable value leaves _invoiceType at the
    /// enum's default value.
    /// </summary>
    [Parameter] public string TypeStr { get; set; } = null!;
    [Parameter] public int? Id { get; set; }

    /// <summary>
    /// Mode is decided by Id alone, and the title, the save branch and the success message all
    /// follow it.
    /// </summary>
    private bool IsNew => Id is null;

    /// <summary>
    /// Starts true so the first render, before the awaited loads finish, shows only the title and
    /// progress bar; it is cleared in a finally block.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Mirrors MudForm's validity through IsValidChanged; it disables Save and gates SaveAsync.
    /// </summary>
    private bool _formValid;
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the form is first
    /// rendered after loading; SaveAsync calls Validate on it.
    /// </summary>
    private MudForm _form = null!;

    /// <summary>
    /// For a new invoice this fresh instance is filled in and added; when editing it is replaced by
    /// the loaded entity, so header edits change that entity directly.
    /// </summary>
    private Invoice _invoice = new();
    /// <summary>
    /// Dates are kept apart from _invoice as nullable values because the date pickers bind
    /// DateTime?; SaveAsync copies them back with fallbacks.
    /// </summary>
    private DateTime? _issueDate = DateTime.Today;
    private DateTime? _dueDate = DateTime.Today.AddDays(AccountingConstants.DefaultPaymentTermsDays);
    /// <summary>
    /// The rows the table shows and edits; when editing it is a copy of the invoice's Lines, and
    /// SaveAsync assigns this list back to the invoice.
    /// </summary>
    private List<InvoiceLine> _lines = [];

    /// <summary>
    /// Lookup lists, each filled once in OnInitializedAsync with active records only.
    /// </summary>
    private List<Account> _accounts = [];
    private List<Contact> _contacts = [];
    private List<TaxCode> _taxCodes = [];

    private InvoiceType _invoiceType;

    /// <summary>
    /// For a new invoice, any type other than Sales is titled as a purchase bill.
    /// </summary>
    private string PageTitle =>
        IsNew
            ? (_invoiceType == InvoiceType.Sales ? "New Sales Invoice" : "New Purchase Bill")
            : "Edit Invoice";

    /// <summary>
    /// Return target for Cancel, the not-found case and a successful save; every non-Sales type
    /// goes to the purchases list.
    /// </summary>
    private string CancelHref =>
        _invoiceType == InvoiceType.Sales ? "/invoices/sales" : "/invoices/purchases";

    /// <summary>
    /// Totals are derived from the current lines on each read, so adding, removing or recalculating
    /// a line shows on the next render. For example, lines with Amount 37.50 and 20.00 and
    /// TaxAmount 3.75 and 0 give SubTotal 57.50, TaxTotal 3.75 and Total 61.25.
    /// </summary>
    private decimal SubTotal => _lines.Sum(l => l.Amount);
    private decimal TaxTotal => _lines.Sum(l => l.TaxAmount);
    private decimal Total => SubTotal + TaxTotal;

    /// <summary>
    /// The tree is built by hand. Each sequence number is a fixed literal the diff uses to match
    /// frames between renders, so the numbers must not be computed, and a call added to a fragment
    /// needs a number not already used in it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, PageTitle)));
        builder.CloseComponent();

        // While loading, the form is skipped entirely, so _form is not captured and no field reads
        // the lookup lists before they are filled.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(5);
            builder.AddComponentParameter(6, "Color", Color.Primary);
            builder.AddComponentParameter(7, "Indeterminate", true);
            builder.AddComponentParameter(8, "Class", "mb-4");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudForm>(9);
        // Two-way binding of validity: MudForm pushes each change through IsValidChanged into
        // _formValid, which the Save button and SaveAsync read.
        builder.AddComponentParameter(10, "IsValid", _formValid);
        builder.AddComponentParameter(11, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _formValid = value));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudGrid>(13);
            form.AddAttribute(14, "ChildContent", (RenderFragment)RenderHeaderFields);
            form.CloseComponent();

            form.OpenComponent<MudText>(64);
            form.AddComponentParameter(65, "Typo", Typo.h6);
            form.AddComponentParameter(66, "Class", "mt-6 mb-2");
            form.AddAttribute(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, "Line Items")));
            form.CloseComponent();

            form.OpenComponent<MudDivider>(70);
            form.AddComponentParameter(71, "Class", "mb-3");
            form.CloseComponent();

            form.OpenComponent<MudTable<InvoiceLine>>(73);
            // The table is handed the _lines list itself, so rows added or removed by AddLine and
            // RemoveLine appear on the re-render after the click.
            form.AddComponentParameter(74, "Items", _lines);
            form.AddComponentParameter(75, "Hover", true);
            form.AddComponentParameter(76, "Dense", true);
            form.AddComponentParameter(77, "Elevation", 0);
            form.AddComponentParameter(78, "HeaderContent", (RenderFragment)RenderLineHeader);
            // Each row renders through RenderLineRow with its own InvoiceLine, which the cell
            // callbacks capture and write to directly.
            form.AddComponentParameter(109, "RowTemplate", (RenderFragment<InvoiceLine>)(context => row => RenderLineRow(row, context)));
            // Shown when every line has been removed; the Save button is disabled in that case
            // too.
            form.AddComponentParameter(186, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<MudText>(187);
                empty.AddComponentParameter(188, "Class", "pa-4");
                empty.AddAttribute(189, "ChildContent", (RenderFragment)(text => text.AddContent(190, "Add at least one line item.")));
                empty.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<MudButton>(192);
            form.AddComponentParameter(193, "Variant", Variant.Text);
            form.AddComponentParameter(194, "Color", Color.Primary);
            form.AddComponentParameter(195, "StartIcon", Icons.Material.Filled.Add);
            // The click callback runs AddLine, after which the component re-renders with the extra
            // row.
            form.AddComponentParameter(196, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
            form.AddComponentParameter(197, "Class", "mt-2");
            form.AddAttribute(198, "ChildContent", (RenderFragment)(text => text.AddContent(199, "Add Line")));
            form.CloseComponent();

            form.OpenComponent<MudGrid>(201);
            form.AddComponentParameter(202, "Class", "mt-4");
            form.AddComponentParameter(203, "Justify", Justify.FlexEnd);
            form.AddAttribute(204, "ChildContent", (RenderFragment)RenderTotals);
            form.CloseComponent();

            form.OpenComponent<MudDivider>(232);
            form.AddComponentParameter(233, "Class", "my-4");
            form.CloseComponent();

            form.OpenComponent<MudStack>(235);
            form.AddComponentParameter(236, "Row", true);
            form.AddComponentParameter(237, "Spacing", 2);
            form.AddAttribute(238, "ChildContent", (RenderFragment)RenderActions);
            form.CloseComponent();
        }));
        // The reference capture comes after the form's attributes, as the builder requires, and
        // gives SaveAsync the instance to call Validate on.
        builder.AddComponentReferenceCapture(254, value => _form = (MudForm)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Contact and notes bind straight to _invoice and the dates to their own fields; none of these
    /// touches the lines or totals.
    /// </summary>
    private void RenderHeaderFields(RenderTreeBuilder grid)
    {
        grid.OpenComponent<MudItem>(15);
        grid.AddComponentParameter(16, "xs", 12);
        grid.AddComponentParameter(17, "md", 4);
        grid.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSelect<int>>(19);
            item.AddComponentParameter(20, "Label", "Contact");
            item.AddComponentParameter(21, "Required", true);
            item.AddComponentParameter(22, "RequiredError", "Contact is required");
            // Value is re-read from _invoice on each render, so the select shows whatever the
            // ValueChanged callback last stored.
            item.AddComponentParameter(23, "Value", _invoice.ContactId);
            item.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _invoice.ContactId = value));
            item.AddAttribute(25, "ChildContent", (RenderFragment)(options =>
            {
                // Options come only from active contacts; an edited invoice whose contact is now
                // inactive keeps its ContactId but has no option in the list for it.
                foreach (var contact in _contacts)
                {
                    options.OpenComponent<MudSelectItem<int>>(26);
                    options.AddComponentParameter(27, "Value", contact.Id);
                    options.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, contact.Name)));
                    options.CloseComponent();
                }
            }));
            // Required lets an int select left at 0 (no contact picked) pass, so 0 is refused here.
            item.AddComponentParameter(30, "Validation", new Func<int, string?>(id => id == 0 ? "Contact is required" : null));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        grid.OpenComponent<MudItem>(31);
        grid.AddComponentParameter(32, "xs", 12);
        grid.AddComponentParameter(33, "md", 4);
        grid.AddAttribute(34, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudDatePicker>(35);
            item.AddComponentParameter(36, "Label", "Issue Date");
            item.AddComponentParameter(37, "Required", true);
            item.AddComponentParameter(38, "RequiredError", "Issue date is required");
            item.AddComponentParameter(39, "DateFormat", AccountingConstants.DateFormat);
            // Only presence is checked for the two dates; nothing here compares the due date with
            // the issue date.
            item.AddComponentParameter(40, "Date", _issueDate);
            item.AddComponentParameter(41, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _issueDate = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        grid.OpenComponent<MudItem>(43);
        grid.AddComponentParameter(44, "xs", 12);
        grid.AddComponentParameter(45, "md", 4);
        grid.AddAttribute(46, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudDatePicker>(47);
            item.AddComponentParameter(48, "Label", "Due Date");
            item.AddComponentParameter(49, "Required", true);
            item.AddComponentParameter(50, "RequiredError", "Due date is required");
            item.AddComponentParameter(51, "DateFormat", AccountingConstants.DateFormat);
            item.AddComponentParameter(52, "Date", _dueDate);
            item.AddComponentParameter(53, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _dueDate = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        grid.OpenComponent<MudItem>(55);
        grid.AddComponentParameter(56, "xs", 12);
        grid.AddAttribute(57, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(58);
            item.AddComponentParameter(59, "Label", "Notes");
            item.AddComponentParameter(60, "Lines", 2);
            item.AddComponentParameter(61, "Value", _invoice.Notes);
            // Notes has no validation and may be left empty.
            item.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _invoice.Notes = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();
    }

    /// <summary>
    /// Static because header cells hold only fixed text; the three numeric columns are
    /// right-aligned to match the Amount cell in RenderLineRow.
    /// </summary>
    private static void RenderLineHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudTh>(79);
        header.AddAttribute(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, "Account")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(83);
        header.AddAttribute(84, "ChildContent", (RenderFragment)(text => text.AddContent(85, "Description")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(87);
        header.AddComponentParameter(88, "Style", "text-align:right");
        header.AddAttribute(89, "ChildContent", (RenderFragment)(text => text.AddContent(90, "Qty")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(92);
        header.AddComponentParameter(93, "Style", "text-align:right");
        header.AddAttribute(94, "ChildContent", (RenderFragment)(text => text.AddContent(95, "Unit Price")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(97);
        header.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, "Tax Code")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(101);
        header.AddComponentParameter(102, "Style", "text-align:right");
        header.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, "Amount")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(106);
        header.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, "Actions")));
        header.CloseComponent();
    }

    /// <summary>
    /// Each cell writes straight into the captured line. Only the quantity, price and tax handlers
    /// call RecalculateLine, so changing the account or description leaves Amount and TaxAmount as
    /// they are.
    /// </summary>
    private void RenderLineRow(RenderTreeBuilder row, InvoiceLine context)
    {
        row.OpenComponent<MudTd>(110);
        row.AddComponentParameter(111, "DataLabel", "Account");
        row.AddAttribute(112, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudSelect<int>>(113);
            cell.AddComponentParameter(114, "Label", "Account");
            cell.AddComponentParameter(115, "Margin", Margin.Dense);
            cell.AddComponentParameter(116, "Value", context.AccountId);
            // Unlike the contact select, this one sets no Required or Validation, so the form's
            // validity does not depend on the account.
            cell.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<int>(this, value => context.AccountId = value));
            cell.AddAttribute(118, "ChildContent", (RenderFragment)(options =>
            {
                // Option text joins code and name, so an account with code 4000 and name Sales
                // shows as "4000 - Sales".
                foreach (var account in _accounts)
                {
                    options.OpenComponent<MudSelectItem<int>>(119);
                    options.AddComponentParameter(120, "Value", account.Id);
                    options.AddAttribute(121, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(122, account.Code);
                        text.AddContent(123, " - ");
                        text.AddContent(124, account.Name);
                    }));
                    options.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(126);
        row.AddComponentParameter(127, "DataLabel", "Description");
        row.AddAttribute(128, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudTextField<string>>(129);
            cell.AddComponentParameter(130, "Margin", Margin.Dense);
            cell.AddComponentParameter(131, "Value", context.Description);
            cell.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Description = value));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(134);
        row.AddComponentParameter(135, "DataLabel", "Qty");
        row.AddAttribute(136, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<decimal>>(137);
            cell.AddComponentParameter(138, "Value", context.Quantity);
            cell.AddComponentParameter(139, "Format", "N2");
            cell.AddComponentParameter(140, "Margin", Margin.Dense);
            // Min 0 keeps quantity and unit price from going negative through the field, so a
            // recalculated Amount stays at zero or above.
            cell.AddComponentParameter(141, "Min", 0m);
            // The value is stored before recalculating, since RecalculateLine reads Quantity from
            // the line.
            cell.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v =>
            {
                context.Quantity = v;
                RecalculateLine(context);
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(144);
        row.AddComponentParameter(145, "DataLabel", "Unit Price");
        row.AddAttribute(146, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<decimal>>(147);
            cell.AddComponentParameter(148, "Value", context.UnitPrice);
            cell.AddComponentParameter(149, "Format", "N2");
            cell.AddComponentParameter(150, "Margin", Margin.Dense);
            cell.AddComponentParameter(151, "Min", 0m);
            cell.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v =>
            {
                context.UnitPrice = v;
                RecalculateLine(context);
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(154);
        row.AddComponentParameter(155, "DataLabel", "Tax Code");
        row.AddAttribute(156, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudSelect<int?>>(157);
            cell.AddComponentParameter(158, "Label", "Tax");
            cell.AddComponentParameter(159, "Margin", Margin.Dense);
            // Clearable lets the tax code go back to null, which RecalculateLine treats as no tax.
            cell.AddComponentParameter(160, "Clearable", true);
            cell.AddComponentParameter(161, "Value", context.TaxCodeId);
            cell.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
            {
                context.TaxCodeId = value;
                RecalculateLine(context);
            }));
            cell.AddAttribute(163, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var tax in _taxCodes)
                {
                    options.OpenComponent<MudSelectItem<int?>>(164);
                    // The cast matches the select's int? type so option values compare equal to
                    // TaxCodeId.
                    options.AddComponentParameter(165, "Value", (int?)tax.Id);
                    options.AddAttribute(166, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(167, tax.Code);
                        text.AddContent(168, " (");
                        // Rate is a fraction shown as a percentage with up to two decimals: 0.15
                        // shows as "15" and 0.125 as "12.5".
                        text.AddContent(169, (tax.Rate * 100).ToString("0.##"));
                        text.AddContent(170, "%)");
                    }));
                    options.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(172);
        row.AddComponentParameter(173, "DataLabel", "Amount");
        row.AddComponentParameter(174, "Style", "text-align:right");
        // Shows the stored Amount rather than a fresh product, so a loaded line shows its saved
        // value until one of its numbers changes.
        row.AddAttribute(175, "ChildContent", (RenderFragment)(cell => cell.AddContent(176, context.Amount.ToString("N2"))));
        row.CloseComponent();

        row.OpenComponent<MudTd>(178);
        row.AddComponentParameter(179, "DataLabel", "Actions");
        row.AddAttribute(180, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(181);
            cell.AddComponentParameter(182, "Icon", Icons.Material.Filled.Delete);
            cell.AddComponentParameter(183, "Size", Size.Small);
            cell.AddComponentParameter(184, "Color", Color.Error);
            // Removal goes through RemoveLine with this row's own line instance; the totals follow
            // on the re-render.
            cell.AddComponentParameter(185, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLine(context)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Each total is formatted with N2, which rounds only for display; SaveAsync stores the
    /// unrounded sums.
    /// </summary>
    private void RenderTotals(RenderTreeBuilder grid)
    {
        grid.OpenComponent<MudItem>(205);
        grid.AddComponentParameter(206, "xs", 12);
        grid.AddComponentParameter(207, "md", 4);
        grid.AddAttribute(208, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudStack>(209);
            item.AddComponentParameter(210, "Spacing", 1);
            item.AddAttribute(211, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(212);
                stack.AddComponentParameter(213, "Typo", Typo.body1);
                stack.AddAttribute(214, "ChildContent", (RenderFragment)(text =>
                {
                    // Labels are fixed markup, while the numbers go through AddContent and so are
                    // rendered as text.
                    text.AddMarkupContent(215, "<strong>SubTotal:</strong> ");
                    text.AddContent(216, SubTotal.ToString("N2"));
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(218);
                stack.AddComponentParameter(219, "Typo", Typo.body1);
                stack.AddAttribute(220, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(221, "<strong>Tax Total:</strong> ");
                    text.AddContent(222, TaxTotal.ToString("N2"));
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudDivider>(224);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(226);
                stack.AddComponentParameter(227, "Typo", Typo.h6);
                stack.AddAttribute(228, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(229, "<strong>Total:</strong> ");
                    text.AddContent(230, Total.ToString("N2"));
                }));
                stack.CloseComponent();
            }));
            item.CloseComponent();
        }));
        grid.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder stack)
    {
        stack.OpenComponent<MudButton>(239);
        stack.AddComponentParameter(240, "Variant", Variant.Filled);
        stack.AddComponentParameter(241, "Color", Color.Primary);
        stack.AddComponentParameter(242, "StartIcon", Icons.Material.Filled.Save);
        // Save stays disabled while the form is invalid, while a save is running, and when there
        // are no lines, so an invoice with zero lines cannot be submitted from here.
        stack.AddComponentParameter(243, "Disabled", !_formValid || _saving || _lines.Count == 0);
        stack.AddComponentParameter(244, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        stack.AddAttribute(245, "ChildContent", (RenderFragment)(text => text.AddContent(246, _saving ? "Saving..." : "Save")));
        stack.CloseComponent();

        stack.OpenComponent<MudButton>(248);
        stack.AddComponentParameter(249, "Variant", Variant.Outlined);
        stack.AddComponentParameter(250, "Color", Color.Default);
        // Cancel is a plain link to the list, so unsaved edits are dropped without a prompt.
        stack.AddComponentParameter(251, "Href", CancelHref);
        stack.AddAttribute(252, "ChildContent", (RenderFragment)(text => text.AddContent(253, "Cancel")));
        stack.CloseComponent();
    }

    /// <summary>
    /// Lookups load before the invoice so the selects and RecalculateLine have their lists. The
    /// finally block always ends loading, even when a load throws or the invoice is missing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric strings; any value it
            // rejects leaves _invoiceType unchanged.
            if (!string.IsNullOrEmpty(TypeStr) && Enum.TryParse<InvoiceType>(TypeStr, out var parsedType))
            {
                _invoiceType = parsedType;
            }

            var accounts = await AccountRepo.GetAllAsync();
            // Only active records are offered, sorted by code or name, and each list is
            // materialised once for all later renders.
            _accounts = [.. accounts.Where(a => a.IsActive).OrderBy(a => a.Code)];

            var contacts = await ContactRepo.GetAllAsync();
            _contacts = [.. contacts.Where(c => c.IsActive).OrderBy(c => c.Name)];

            var taxCodes = await TaxCodeRepo.GetAllAsync();
            _taxCodes = [.. taxCodes.Where(t => t.IsActive).OrderBy(t => t.Code)];

            if (!IsNew)
            {
                // Id is non-null on this branch because IsNew is false.
                var invoice = await InvoiceRepo.GetWithLinesAsync(Id!.Value);
                if (invoice is null)
                {
                    Snackbar.Add("Invoice not found.", Severity.Error);
                    // _invoiceType has not been taken from an invoice yet here, so this return
                    // link follows whatever TypeStr produced.
                    Navigation.NavigateTo(CancelHref);
                    return;
                }

                _invoice = invoice;
                _invoiceType = invoice.InvoiceType;
                _issueDate = invoice.IssueDate;
                _dueDate = invoice.DueDate;
                // The lines are copied into a new list, so adding and removing rows changes _lines
                // rather than the entity's collection until SaveAsync assigns it back.
                _lines = [.. invoice.Lines];
            }
            else
            {
                // A new invoice takes its type from the route and starts with one blank line, so
                // the Save button has a line to count.
                _invoice.InvoiceType = _invoiceType;
                AddLine();
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The new line starts with quantity 1; its Amount and TaxAmount are not computed until its
    /// quantity, price or tax code changes.
    /// </summary>
    private void AddLine()
    {
        _lines.Add(new InvoiceLine
        {
            Quantity = 1,
        });
    }

    private void RemoveLine(InvoiceLine line)
    {
        // The list's Remove drops the first element equal to line and does nothing if none
        // matches.
        _lines.Remove(line);
    }

    private void RecalculateLine(InvoiceLine line)
    {
        // Amount and TaxAmount are set only here, and only from the quantity, price and tax
        // handlers. For example, Quantity 3 × UnitPrice 12.50 gives Amount 37.50, and a Rate of 0.10
        // (a fraction) then gives TaxAmount 3.75. Nothing is rounded here.
        line.Amount = line.Quantity * line.UnitPrice;

        // No tax code, or one that is not in the active list, gives a TaxAmount of zero.
        if (line.TaxCodeId.HasValue)
        {
            var taxCode = _taxCodes.FirstOrDefault(t => t.Id == line.TaxCodeId.Value);
            line.TaxAmount = taxCode is not null ? line.Amount * taxCode.Rate : 0m;
        }
        else
        {
            line.TaxAmount = 0m;
        }
    }

    /// <summary>
    /// Runs from the Save button. It validates first, then fills the invoice from the page state,
    /// persists it and commits in a single SaveChangesAsync call.
    /// </summary>
    private async Task SaveAsync()
    {
        // Validate is awaited so the IsValidChanged callback has updated _formValid before it is
        // checked.
        await _form.Validate();
        if (!_formValid)
        {
            return;
        }

        // The next awaited call lets the component re-render, which disables the button and shows
        // "Saving..." so a second click cannot start another save.
        _saving = true;

        try
        {
            // The null fallbacks match the page's defaults: today for the issue date, and today
            // plus the default payment terms for the due date.
            _invoice.IssueDate = _issueDate ?? DateTime.Today;
            _invoice.DueDate = _dueDate ?? DateTime.Today.AddDays(AccountingConstants.DefaultPaymentTermsDays);
            _invoice.SubTotal = SubTotal;
            _invoice.TaxTotal = TaxTotal;
            _invoice.Total = Total;

            // The invoice receives the page's list of lines, with any rows added, edited or
            // removed here.
            _invoice.Lines = _lines;

            if (IsNew)
            {
                // The number is taken per type at save time, so two forms opened together don't
                // both get the same one.
                _invoice.InvoiceNumber = await InvoiceRepo.GenerateNextInvoiceNumberAsync(_invoiceType);
                // AddAsync and UpdateAsync only stage the change; nothing is stored until
                // SaveChangesAsync below.
                await InvoiceRepo.AddAsync(_invoice);
            }
            else
            {
                await InvoiceRepo.UpdateAsync(_invoice);
            }

            await UnitOfWork.SaveChangesAsync();

            Snackbar.Add(IsNew ? "Invoice created successfully." : "Invoice updated successfully.", Severity.Success);
            // Navigates only after the commit succeeds; on a failure the page stays open with the
            // form intact.
            Navigation.NavigateTo(CancelHref);
        }
        catch (Exception ex)
        {
            // Any exception, from number generation through the commit, is shown by its message,
            // and the user can try again.
            Snackbar.Add($"Error saving invoice: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so the button is enabled again after a failure.
            _saving = false;
        }
    }
}
