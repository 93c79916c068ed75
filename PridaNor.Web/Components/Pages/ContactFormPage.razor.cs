/*
 * Creates or edits a contact on a Blazor page, building its MudBlazor form by hand in
 * BuildRenderTree instead of markup. One component serves both routes: with no Id it starts from a
 * fresh contact whose type may come from the "type" query string, and with an Id it loads the
 * stored contact in OnInitializedAsync. Every field writes straight into the shared _contact
 * instance through its ValueChanged callback. The form reports its validity back into _formValid,
 * which gates the Save button. SaveAsync validates again, adds or updates through the repository,
 * calls the unit of work's SaveChangesAsync, then navigates to the list that matches the contact
 * type.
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
/// The int constraint means only a numeric segment reaches the edit route, so Id is null only on
/// /contacts/new.
/// </summary>
[Route("/contacts/new")]
[Route("/contacts/{Id:int}")]
public class ContactFormPage : ComponentBase
{
    private const string SaveIcon = Icons.Material.Filled.Save;

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] IUnitOfWork UnitOfWork { get; set; } = default!;
    [Inject] IRepository<Contact> ContactRepo { get; set; } = default!;

    /// <summary>
    /// Bound from the route; its being null is what IsNew tests, so it decides between AddAsync and
    /// UpdateAsync.
    /// </summary>
    [Parameter] public int? Id { get; set; }

    /// <summary>
    /// Read only for new contacts; a value that does not parse as a ContactType is ignored and the
    /// default type stays.
    /// </summary>
    [SupplyParameterFromQuery(Name = "type")]
    public string? TypeQuery { get; set; }

    /// <summary>
    /// Starts true so the first render shows a progress bar instead of a form bound to the
    /// placeholder contact before loading finishes.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Mirrors MudForm's IsValid through two-way binding; it starts false, so Save is disabled
    /// until the form reports valid.
    /// </summary>
    private bool _formValid;
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, which runs only once the form is
    /// rendered, so _form is set only after loading ends.
    /// </summary>
    private MudForm _form = default!;

    /// <summary>
    /// Defaults apply only to new contacts; on edit, OnInitializedAsync replaces this whole
    /// instance with the loaded entity.
    /// </summary>
    private Contact _contact = new()
    {
        IsActive = true,
        PaymentTermsDays = AccountingConstants.DefaultPaymentTermsDays,
    };

    private bool IsNew => Id is null;

    /// <summary>
    /// Vendor goes to the vendors list and every other type to customers; because Save also
    /// navigates here, changing the type in the form changes where the user lands.
    /// </summary>
    private string CancelHref => _contact.ContactType == ContactType.Vendor
        ? "/contacts/vendors"
        : "/contacts/customers";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders; the
    /// option loop reuses 36 to 39 for each item, which is the normal pattern for repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title =>
            title.AddContent(4, IsNew ? "New Contact" : "Edit Contact")));
        builder.CloseComponent();

        // The early return skips the whole form while loading, so no field ever binds to a
        // half-loaded contact.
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
        builder.AddComponentParameter(10, "IsValid", _formValid);
        // Keeps _formValid in step with the form; the callback's receiver is this page, so the
        // page re-renders and the Save button's Disabled state updates.
        builder.AddComponentParameter(11, "IsValidChanged",
            EventCallback.Factory.Create<bool>(this, value => _formValid = value));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudGrid>(13);
            form.AddAttribute(14, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(15);
                grid.AddComponentParameter(16, "xs", 12);
                grid.AddComponentParameter(17, "md", 6);
                grid.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(19);
                    item.AddComponentParameter(20, "Label", "Name");
                    item.AddComponentParameter(21, "Required", true);
                    item.AddComponentParameter(22, "RequiredError", "Name is required");
                    // Each field follows the same pattern: Value reads from _contact, and
                    // ValueChanged writes back and re-renders the page through the EventCallback.
                    item.AddComponentParameter(23, "Value", _contact.Name);
                    item.AddComponentParameter(24, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _contact.Name = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(26);
                grid.AddComponentParameter(27, "xs", 12);
                grid.AddComponentParameter(28, "md", 3);
                grid.AddAttribute(29, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<ContactType>>(30);
                    item.AddComponentParameter(31, "Label", "Contact Type");
                    item.AddComponentParameter(32, "Required", true);
                    item.AddComponentParameter(33, "Value", _contact.ContactType);
                    item.AddComponentParameter(34, "ValueChanged",
                        EventCallback.Factory.Create<ContactType>(this, value => _contact.ContactType = value));
                    item.AddAttribute(35, "ChildContent", (RenderFragment)(select =>
                    {
                        // One option per ContactType member; the option's text is the enum value
                        // rendered with ToString.
                        foreach (var type in Enum.GetValues<ContactType>())
                        {
                            select.OpenComponent<MudSelectItem<ContactType>>(36);
                            select.AddComponentParameter(37, "Value", type);
                            select.AddAttribute(38, "ChildContent", (RenderFragment)(option =>
                                option.AddContent(39, type)));
                            select.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(41);
                grid.AddComponentParameter(42, "xs", 12);
                grid.AddComponentParameter(43, "md", 3);
                grid.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(45);
                    item.AddComponentParameter(46, "Label", "Payment Terms (Days)");
                    // Keeps the numeric field's controls from going below zero days.
                    item.AddComponentParameter(47, "Min", 0);
                    item.AddComponentParameter(48, "Value", _contact.PaymentTermsDays);
                    item.AddComponentParameter(49, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => _contact.PaymentTermsDays = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(51);
                grid.AddComponentParameter(52, "xs", 12);
                grid.AddComponentParameter(53, "md", 4);
                grid.AddAttribute(54, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(55);
                    item.AddComponentParameter(56, "Label", "Email");
                    item.AddComponentParameter(57, "InputType", InputType.Email);
                    item.AddComponentParameter(58, "Value", _contact.Email);
                    item.AddComponentParameter(59, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _contact.Email = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(61);
                grid.AddComponentParameter(62, "xs", 12);
                grid.AddComponentParameter(63, "md", 4);
                grid.AddAttribute(64, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(65);
                    item.AddComponentParameter(66, "Label", "Phone");
                    item.AddComponentParameter(67, "InputType", InputType.Telephone);
                    item.AddComponentParameter(68, "Value", _contact.Phone);
                    item.AddComponentParameter(69, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _contact.Phone = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(71);
                grid.AddComponentParameter(72, "xs", 12);
                grid.AddComponentParameter(73, "md", 4);
                grid.AddAttribute(74, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(75);
                    item.AddComponentParameter(76, "Label", "Tax ID Number");
                    item.AddComponentParameter(77, "Value", _contact.TaxIdNumber);
                    item.AddComponentParameter(78, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _contact.TaxIdNumber = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(80);
                grid.AddComponentParameter(81, "xs", 12);
                grid.AddAttribute(82, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(83);
                    item.AddComponentParameter(84, "Label", "Address");
                    item.AddComponentParameter(85, "Lines", 2);
                    item.AddComponentParameter(86, "Value", _contact.Address);
                    item.AddComponentParameter(87, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _contact.Address = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<MudDivider>(89);
            form.AddComponentParameter(90, "Class", "my-4");
            form.CloseComponent();

            form.OpenComponent<MudStack>(92);
            form.AddComponentParameter(93, "Row", true);
            form.AddComponentParameter(94, "Spacing", 2);
            form.AddAttribute(95, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudButton>(96);
                stack.AddComponentParameter(97, "Variant", Variant.Filled);
                stack.AddComponentParameter(98, "Color", Color.Primary);
                stack.AddComponentParameter(99, "StartIcon", SaveIcon);
                // Save is blocked both while the form is invalid and while a save is running, so a
                // second click cannot start an overlapping SaveAsync.
                stack.AddComponentParameter(100, "Disabled", !_formValid || _saving);
                stack.AddComponentParameter(101, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                stack.AddAttribute(102, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(103, _saving ? "Saving..." : "Save")));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(105);
                stack.AddComponentParameter(106, "Variant", Variant.Outlined);
                stack.AddComponentParameter(107, "Color", Color.Default);
                // Cancel is a plain link, so it leaves without saving and without validating.
                stack.AddComponentParameter(108, "Href", CancelHref);
                stack.AddAttribute(109, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(110, "Cancel")));
                stack.CloseComponent();
            }));
            form.CloseComponent();
        }));
        // Must sit between MudForm's open and close calls to capture that component; SaveAsync
        // depends on the captured _form to call Validate.
        builder.AddComponentReferenceCapture(111, value => _form = (MudForm)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance; the finally block clears _loading even if the lookup
    /// throws, so the page never stays stuck on the progress bar.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            if (!IsNew)
            {
                // Id is non-null here because IsNew is false.
                var contact = await ContactRepo.GetByIdAsync(Id!.Value);
                if (contact is null)
                {
                    // A missing contact falls back to the customers list whatever its type would
                    // have been, since no type is known.
                    Snackbar.Add("Contact not found.", Severity.Error);
                    Navigation.NavigateTo("/contacts/customers");
                    return;
                }
                _contact = contact;
            }
            else if (!string.IsNullOrEmpty(TypeQuery) &&
                     Enum.TryParse<ContactType>(TypeQuery, out var contactType))
            {
                // Enum.TryParse here matches member names case-sensitively, so ?type=Vendor
                // selects Vendor only if the casing matches.
                _contact.ContactType = contactType;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Validate checks every field, including ones the user never touched, before _formValid is
    /// read; if the form is still invalid, nothing is sent to the repository.
    /// </summary>
    private async Task SaveAsync()
    {
        await _form.Validate();
        if (!_formValid)
            return;

        // Because the handler is an async EventCallback, the page re-renders at the first await,
        // showing "Saving..." and disabling Save.
        _saving = true;
        try
        {
            // The choice follows the route, not whether _contact already has a key.
            if (IsNew)
                await ContactRepo.AddAsync(_contact);
            else
                await ContactRepo.UpdateAsync(_contact);

            // Persistence happens here; if this throws, the success message and navigation below
            // are skipped.
            await UnitOfWork.SaveChangesAsync();
            Snackbar.Add(IsNew ? "Contact created successfully." : "Contact updated successfully.", Severity.Success);
            // Uses the contact's current type, so a customer switched to Vendor lands on the
            // vendors list.
            Navigation.NavigateTo(CancelHref);
        }
        catch (Exception ex)
        {
            // Any failure shows the exception message and leaves the user on the page, so they can
            // correct the form and try Save again.
            Snackbar.Add($"Error saving contact: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so Save becomes usable again after an error.
            _saving = false;
        }
    }
}
