/*
 * Shows the bank accounts at /banking/accounts in a table and lets the user add or edit one in a
 * dialog. On first load it fetches active asset chart accounts for the link picker, then all bank
 * accounts; while _loading is true a progress bar stands in for the table. The add and edit
 * openers fill the same form fields that the dialog binds two-way, and SaveBankAccount checks
 * them, creates or updates through the repository, commits through the unit of work and reloads
 * the list. The static TypeInference helpers open the generic table, text-field and select-item
 * components for the render methods.
 */
#pragma warning disable 1591

namespace PridaNor.Web.Components.Pages
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    #line default
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components.Web.Virtualization;
    using global::Microsoft.JSInterop;
    using MudBlazor;
    using PridaNor.Domain.Entities;
    using PridaNor.Domain.Enums;
    using PridaNor.Application.Common.Interfaces;
    using PridaNor.Web.Components;
    using PridaNor.Shared.Constants;
    #line hidden
    /// <summary>
    /// The route attribute makes the component answer at /banking/accounts, and it takes no route
    /// parameters.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/banking/accounts")]
    public class BankAccountsPage : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// These icon constants feed the add button, the row edit and transaction buttons, and the
        /// dialog title.
        /// </summary>
        private const string AddIcon = Icons.Material.Filled.Add;
        private const string EditIcon = Icons.Material.Filled.Edit;
        private const string ListIcon = Icons.Material.Filled.List;
        private const string BankIcon = Icons.Material.Filled.AccountBalance;

        /// <summary>
        /// _showDialog is the dialog's Visible value. It is written by the dialog's VisibleChanged
        /// callback, the Cancel button, both openers and a successful save.
        /// </summary>
        private bool _showDialog;
        /// <summary>
        /// Null means the dialog adds a new record. Otherwise it points at the row object from
        /// _accounts being edited, and SaveBankAccount writes the form values straight onto it.
        /// </summary>
        private BankAccount? _editingAccount;
        /// <summary>
        /// Id of the chosen chart account. Zero means none is chosen, and SaveBankAccount rejects
        /// it.
        /// </summary>
        private int _linkedAccountId;
        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the progress
        /// bar instead of an empty table.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Rows of the table. LoadDataAsync replaces the whole list.
        /// </summary>
        private List<BankAccount> _accounts = new List<BankAccount>();
        /// <summary>
        /// Options for the linked chart account select, filled once in OnInitializedAsync.
        /// </summary>
        private List<Account> _chartAccounts = new List<Account>();
        /// <summary>
        /// Each form field is bound two-way to a dialog input and is overwritten by both openers,
        /// so values left by a cancelled dialog never carry over.
        /// </summary>
        private string _bankName = "";
        private string _accountNumber = "";
        private string _accountName = "";
        /// <summary>
        /// Currency starts at the shared default, and OpenAddDialog resets it to that default.
        /// </summary>
        private string _currency = AccountingConstants.DefaultCurrency;

        #pragma warning disable 1998
        /// <summary>
        /// Builds the page: heading, add button, then either a progress bar or the table, then the
        /// dialog. Blazor diffs render trees by their integer sequence numbers, so each number must
        /// stay tied to one fixed position. Here they rise in markup order, and the helper methods
        /// take a starting number and use the next few after it.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudText>(0);
            __builder.AddComponentParameter(1, "Typo", Typo.h4);
            __builder.AddComponentParameter(2, "Class", "mb-4");
            __builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(4, "Bank Accounts")));
            __builder.CloseComponent();
            // The markup content pieces are whitespace text nodes between components.
            __builder.AddMarkupContent(5, "\n\n");

            __builder.OpenComponent<MudButton>(6);
            __builder.AddComponentParameter(7, "Variant", Variant.Filled);
            __builder.AddComponentParameter(8, "Color", Color.Primary);
            __builder.AddComponentParameter(9, "StartIcon", AddIcon);
            __builder.AddComponentParameter(10, "Class", "mb-4");
            // Creating the callback with this as receiver makes the component re-render after
            // OpenAddDialog runs, so the dialog appears.
            __builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
            __builder.AddAttribute(12, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddMarkupContent(13, "\n    Add Bank Account\n")));
            __builder.CloseComponent();

            // Only one branch is emitted per render. The progress bar's numbers 14 to 17 and the
            // table's 18 to 110 never appear together, so the differ swaps one subtree for the
            // other when _loading flips.
            if (_loading)
            {
                __builder.OpenComponent<MudProgressLinear>(14);
                __builder.AddComponentParameter(15, "Color", Color.Primary);
                __builder.AddComponentParameter(16, "Indeterminate", true);
                __builder.AddComponentParameter(17, "Class", "mb-4");
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<MudPaper>(18);
                __builder.AddComponentParameter(19, "Elevation", 2);
                __builder.AddComponentParameter(20, "Class", "pa-4");
                __builder.AddAttribute(21, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Shows _accounts with hover, stripes and borders turned on. The three render
                    // fragments give the header, the per-row content and the empty-list content.
                    global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudTable_0<BankAccount>(
                        __builder2, 22,
                        23, _accounts,
                        24, true,
                        25, true,
                        26, true,
                        27, _loading,
                        28, Color.Primary,
                        29, __builder3 =>
                        {
                            // A plain header cell uses seq to seq+2, so "Bank Name" at 30 takes
                            // 30, 31 and 32, and the whitespace after it takes 33. A styled cell
                            // takes one more: "Balance" at 46 takes 46 to 49, and the next
                            // whitespace takes 50.
                            AddHeaderCell(__builder3, 30, "Bank Name", null);
                            __builder3.AddMarkupContent(33, "\n                ");
                            AddHeaderCell(__builder3, 34, "Account Number", null);
                            __builder3.AddMarkupContent(37, "\n                ");
                            AddHeaderCell(__builder3, 38, "Account Name", null);
                            __builder3.AddMarkupContent(41, "\n                ");
                            AddHeaderCell(__builder3, 42, "Currency", null);
                            __builder3.AddMarkupContent(45, "\n                ");
                            AddHeaderCell(__builder3, 46, "Balance", "text-align:right");
                            __builder3.AddMarkupContent(50, "\n                ");
                            AddHeaderCell(__builder3, 51, "Status", null);
                            __builder3.AddMarkupContent(54, "\n                ");
                            AddHeaderCell(__builder3, 55, "Actions", null);
                        },
                        58, context => __builder3 => BuildRow(__builder3, context),
                        106, __builder3 =>
                        {
                            // The table shows this in place of rows when _accounts is empty.
                            // Otherwise the row template calls BuildRow once per account.
                            __builder3.OpenComponent<MudText>(107);
                            __builder3.AddComponentParameter(108, "Class", "pa-4");
                            __builder3.AddAttribute(109, "ChildContent", (RenderFragment)(__builder4 =>
                                __builder4.AddContent(110, "No bank accounts found. Click \"Add Bank Account\" to create one.")));
                            __builder3.CloseComponent();
                        });
                }));
                __builder.CloseComponent();
            }

            // The Visible and VisibleChanged pair binds _showDialog both ways, so closing the
            // dialog from inside MudBlazor also clears the field.
            __builder.OpenComponent<MudDialog>(111);
            __builder.AddComponentParameter(112, "Visible", _showDialog);
            __builder.AddComponentParameter(113, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool __value) => _showDialog = __value));
            __builder.AddAttribute(114, "TitleContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudText>(115);
                __builder2.AddComponentParameter(116, "Typo", Typo.h6);
                __builder2.AddAttribute(117, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudIcon>(118);
                    __builder3.AddComponentParameter(119, "Icon", BankIcon);
                    __builder3.AddComponentParameter(120, "Class", "mr-2");
                    __builder3.CloseComponent();
                    // The title depends only on _editingAccount, so it reads "Edit" exactly when
                    // an existing row is being changed.
                    __builder3.AddContent(121, _editingAccount == null ? "Add Bank Account" : "Edit Bank Account");
                }));
                __builder2.CloseComponent();
            }));
            // BuildDialogContent builds the body with numbers 123 to 180, and the actions fragment
            // starts at 181 to stay clear of them.
            __builder.AddAttribute(122, "DialogContent", (RenderFragment)BuildDialogContent);
            __builder.AddAttribute(181, "DialogActions", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudButton>(182);
                // Cancel only hides the dialog. The form fields keep their values until the next
                // opener overwrites them, and _editingAccount keeps pointing at the last edited
                // row.
                __builder2.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDialog = false));
                __builder2.AddAttribute(184, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(185, "Cancel")));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(186, "\n        ");
                __builder2.OpenComponent<MudButton>(187);
                __builder2.AddComponentParameter(188, "Variant", Variant.Filled);
                __builder2.AddComponentParameter(189, "Color", Color.Primary);
                // Building the callback over a Task-returning method lets the renderer await
                // SaveBankAccount and re-render once it ends.
                __builder2.AddComponentParameter(190, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBankAccount));
                __builder2.AddAttribute(191, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(192, "Save")));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

        /// <summary>
        /// Adds one MudTh with title text and an optional inline style. The style takes seq+1 only
        /// when given, which shifts the child content numbers up by one. A styled cell therefore
        /// uses four numbers from seq and a plain cell uses three, and callers leave that many
        /// free.
        /// </summary>
        private static void AddHeaderCell(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, string title, string? style)
        {
            __builder.OpenComponent<MudTh>(seq);
            if (style != null)
            {
                __builder.AddComponentParameter(seq + 1, "Style", style);
                __builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(seq + 3, title)));
            }
            else
            {
                __builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(seq + 2, title)));
            }
            __builder.CloseComponent();
        }

        /// <summary>
        /// Adds one MudTd whose DataLabel names the column, which MudTable shows beside the value
        /// when rows stack on narrow screens. It always uses seq to seq+3.
        /// </summary>
        private static void AddDataCell(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, string label, string? text)
        {
            __builder.OpenComponent<MudTd>(seq);
            __builder.AddComponentParameter(seq + 1, "DataLabel", label);
            __builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(seq + 3, text)));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Renders the cells of one table row for context, using numbers 59 to 105, just below the
        /// no-records content at 106. For example, the Bank Name cell takes 59 to 62, the
        /// whitespace takes 63, and Account Number starts at 64.
        /// </summary>
        private void BuildRow(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3, BankAccount context)
        {
            AddDataCell(__builder3, 59, "Bank Name", context.BankName);
            __builder3.AddMarkupContent(63, "\n                ");
            AddDataCell(__builder3, 64, "Account Number", context.AccountNumber);
            __builder3.AddMarkupContent(68, "\n                ");
            AddDataCell(__builder3, 69, "Account Name", context.AccountName);
            __builder3.AddMarkupContent(73, "\n                ");
            AddDataCell(__builder3, 74, "Currency", context.Currency);
            __builder3.AddMarkupContent(78, "\n                ");

            __builder3.OpenComponent<MudTd>(79);
            __builder3.AddComponentParameter(80, "DataLabel", "Balance");
            __builder3.AddComponentParameter(81, "Style", "text-align:right");
            // N2 gives two decimals with the current culture's group separator, so 1234.5 becomes
            // "1,234.50" under an English culture.
            __builder3.AddAttribute(82, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(83, context.CurrentBalance.ToString("N2"))));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(84, "\n                ");

            __builder3.OpenComponent<MudTd>(85);
            __builder3.AddComponentParameter(86, "DataLabel", "Status");
            __builder3.AddAttribute(87, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenComponent<MudChip<string>>(88);
                // Active rows get a success-coloured chip reading "Active", and inactive rows a
                // default-coloured one reading "Inactive".
                __builder4.AddComponentParameter(89, "Color", (Color?)(context.IsActive ? Color.Success : Color.Default));
                __builder4.AddComponentParameter(90, "Size", (Size?)Size.Small);
                __builder4.AddAttribute(91, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(92, context.IsActive ? "Active" : "Inactive")));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(93, "\n                ");

            __builder3.OpenComponent<MudTd>(94);
            __builder3.AddComponentParameter(95, "DataLabel", "Actions");
            __builder3.AddAttribute(96, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenComponent<MudIconButton>(97);
                __builder4.AddComponentParameter(98, "Icon", EditIcon);
                __builder4.AddComponentParameter(99, "Size", Size.Small);
                // The lambda captures this row's context, so each edit button opens the dialog for
                // its own account.
                __builder4.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(context)));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(101, "\n                    ");
                __builder4.OpenComponent<MudIconButton>(102);
                __builder4.AddComponentParameter(103, "Icon", ListIcon);
                __builder4.AddComponentParameter(104, "Size", Size.Small);
                // Links to the transaction list filtered by this account's Id. For example, Id 7
                // gives /banking/transactions?accountId=7.
                __builder4.AddComponentParameter(105, "Href", $"/banking/transactions?accountId={context.Id}");
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
        }

        /// <summary>
        /// Lays out the form in a stack: three required text fields, the chart account select and
        /// the currency select. Each input gets its field as the value and a callback that writes
        /// the new value back, so the fields always hold what the user entered.
        /// </summary>
        private void BuildDialogContent(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
        {
            __builder2.OpenComponent<MudStack>(123);
            __builder2.AddComponentParameter(124, "Spacing", 3);
            __builder2.AddAttribute(125, "ChildContent", (RenderFragment)(__builder3 =>
            {
                global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudTextField_1<string>(
                    __builder3, 126, 127, "Bank Name", 128, true, 129, _bankName,
                    130, EventCallback.Factory.Create<string>(this, (string __value) => _bankName = __value));
                __builder3.AddMarkupContent(131, "\n            ");
                global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudTextField_2<string>(
                    __builder3, 132, 133, "Account Number", 134, true, 135, _accountNumber,
                    136, EventCallback.Factory.Create<string>(this, (string __value) => _accountNumber = __value));
                __builder3.AddMarkupContent(137, "\n            ");
                global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudTextField_3<string>(
                    __builder3, 138, 139, "Account Name", 140, true, 141, _accountName,
                    142, EventCallback.Factory.Create<string>(this, (string __value) => _accountName = __value));
                __builder3.AddMarkupContent(143, "\n            ");

                // The select's values are chart account Ids. With an empty _chartAccounts it has
                // no items, and _linkedAccountId stays whatever the opener set.
                __builder3.OpenComponent<MudSelect<int>>(144);
                __builder3.AddComponentParameter(145, "Label", "Linked Chart Account");
                __builder3.AddComponentParameter(146, "Required", true);
                __builder3.AddComponentParameter(147, "Value", _linkedAccountId);
                __builder3.AddComponentParameter(148, "ValueChanged", EventCallback.Factory.Create<int>(this, (int __value) => _linkedAccountId = __value));
                __builder3.AddAttribute(149, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    // Every item in this loop reuses numbers 150 to 155. No key is set, so Blazor
                    // tells the items apart by their position in the loop.
                    foreach (var account in _chartAccounts)
                    {
                        global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudSelectItem_4<int>(
                            __builder4, 150, 151, account.Id, 152, __builder5 =>
                            {
                                // The item text is code, dash, name. A code 1010 with name Bank
                                // reads "1010 - Bank".
                                __builder5.AddContent(153, account.Code);
                                __builder5.AddContent(154, " - ");
                                __builder5.AddContent(155, account.Name);
                            });
                    }
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(156, "\n            ");

                // Only four currency codes are offered. An edited account whose stored Currency is
                // not among them keeps that value in _currency until the user picks another.
                __builder3.OpenComponent<MudSelect<string>>(157);
                __builder3.AddComponentParameter(158, "Label", "Currency");
                __builder3.AddComponentParameter(159, "Value", _currency);
                __builder3.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => _currency = __value));
                __builder3.AddAttribute(161, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudSelectItem_5<string>(
                        __builder4, 162, 163, "SGD", 164, __builder5 => __builder5.AddContent(165, "SGD"));
                    __builder4.AddMarkupContent(166, "\n                ");
                    global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudSelectItem_6<string>(
                        __builder4, 167, 168, "USD", 169, __builder5 => __builder5.AddContent(170, "USD"));
                    __builder4.AddMarkupContent(171, "\n                ");
                    global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudSelectItem_7<string>(
                        __builder4, 172, 173, "EUR", 174, __builder5 => __builder5.AddContent(175, "EUR"));
                    __builder4.AddMarkupContent(176, "\n                ");
                    global::__Blazor.PridaNor.Web.Components.Pages.BankAccountsPage.TypeInference.CreateMudSelectItem_8<string>(
                        __builder4, 177, 178, "GBP", 179, __builder5 => __builder5.AddContent(180, "GBP"));
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }

        /// <summary>
        /// Runs once per component instance. It loads the active Asset chart accounts, then the
        /// bank accounts, while the first render shows the progress bar. Later saves do not refresh
        /// the chart list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var chartAccounts = await AccountRepo.FindAsync(a => a.IsActive && a.AccountType == AccountType.Asset);
            // The results go into a list that the select enumerates on every render.
            _chartAccounts = chartAccounts.ToList();
            await LoadDataAsync();
        }

        /// <summary>
        /// Replaces _accounts with every bank account from the repository. _loading is cleared in
        /// finally, so a failed fetch still removes the progress bar while the exception goes on to
        /// the caller.
        /// </summary>
        private async Task LoadDataAsync()
        {
            _loading = true;
            try
            {
                var accounts = await BankAccountRepo.GetAllAsync();
                _accounts = accounts.ToList();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Clears the form for a new account. If the first chart account has Id 12, the select
        /// starts on 12. With no chart accounts it starts at 0, which SaveBankAccount turns away
        /// with a warning.
        /// </summary>
        private void OpenAddDialog()
        {
            _editingAccount = null;
            _bankName = "";
            _accountNumber = "";
            _accountName = "";
            _linkedAccountId = _chartAccounts.FirstOrDefault()?.Id ?? 0;
            _currency = AccountingConstants.DefaultCurrency;
            _showDialog = true;
        }

        /// <summary>
        /// Copies the row's values into the form fields, so typing changes only the copies until
        /// Save. _editingAccount keeps the row itself for the update.
        /// </summary>
        private void OpenEditDialog(BankAccount account)
        {
            _editingAccount = account;
            _bankName = account.BankName;
            _accountNumber = account.AccountNumber;
            _accountName = account.AccountName;
            _linkedAccountId = account.AccountId;
            _currency = account.Currency;
            _showDialog = true;
        }

        /// <summary>
        /// Checks the form, then either builds a new BankAccount or writes the fields onto the
        /// edited row. It commits, tells the user and reloads the table. SaveChangesAsync runs
        /// after the add or update and before the reload. If any awaited call throws, the later
        /// steps are skipped: no success message appears and the dialog stays open.
        /// </summary>
        private async Task SaveBankAccount()
        {
            // The dialog's fields are in no form, so their Required markers are checked here.
            if (string.IsNullOrWhiteSpace(_bankName) || string.IsNullOrWhiteSpace(_accountNumber) || string.IsNullOrWhiteSpace(_accountName) || _linkedAccountId == 0)
            {
                // The warning leaves the dialog open with the user's input intact. Zero counts as
                // no linked account because OpenAddDialog uses 0 when no chart accounts exist.
                Snackbar.Add("Bank name, account number, account name and linked chart account are required.", Severity.Warning);
                return;
            }
            if (_editingAccount == null)
            {
                // A new account sets only the five form values. Every other property, such as
                // IsActive and the balance, keeps the entity's own default.
                var bankAccount = new BankAccount
                {
                    BankName = _bankName,
                    AccountNumber = _accountNumber,
                    AccountName = _accountName,
                    AccountId = _linkedAccountId,
                    Currency = _currency
                };
                await BankAccountRepo.AddAsync(bankAccount);
            }
            else
            {
                // Assigning to _editingAccount changes the same object held in _accounts, so the
                // row's values change before the repository call.
                _editingAccount.BankName = _bankName;
                _editingAccount.AccountNumber = _accountNumber;
                _editingAccount.AccountName = _accountName;
                _editingAccount.AccountId = _linkedAccountId;
                _editingAccount.Currency = _currency;
                await BankAccountRepo.UpdateAsync(_editingAccount);
            }

            // Commit first, then show the success message, close the dialog and reload, in that
            // order.
            await UnitOfWork.SaveChangesAsync();
            Snackbar.Add("Bank account saved.", Severity.Success);
            _showDialog = false;
            await LoadDataAsync();
        }

        /// <summary>
        /// Blazor fills these injected services before any lifecycle method runs. The snackbar
        /// shows messages, the two repositories read and write chart and bank accounts, and the
        /// unit of work commits.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager Navigation { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::MudBlazor.ISnackbar Snackbar { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IUnitOfWork UnitOfWork { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IRepository<Account> AccountRepo { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IRepository<BankAccount> BankAccountRepo { get; set; } = null!;
    }
}
namespace __Blazor.PridaNor.Web.Components.Pages.BankAccountsPage
{
    #line hidden
    #pragma warning disable 0414
    /// <summary>
    /// Each helper opens one generic MudBlazor component with its type argument and sets its
    /// parameters at sequence numbers the caller passes in, so the render methods keep control of
    /// numbering. Each helper serves exactly one use in the page.
    /// </summary>
    static file class TypeInference
    {
        /// <summary>
        /// Opens a MudTable and passes, in order of the sequence arguments, Items, the three
        /// display flags, the loading state and colour, then the header, row and no-records
        /// fragments.
        /// </summary>
        public static void CreateMudTable_0<
        #nullable restore
#line (110,40)-(110,62) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.List<global::PridaNor.Domain.Entities.BankAccount> __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::MudBlazor.Color __arg5, int __seq6, global::Microsoft.AspNetCore.Components.RenderFragment __arg6, int __seq7, global::Microsoft.AspNetCore.Components.RenderFragment<global::PridaNor.Domain.Entities.BankAccount> __arg7, int __seq8, global::Microsoft.AspNetCore.Components.RenderFragment __arg8)
        {
        __builder.OpenComponent<global::MudBlazor.MudTable<
#nullable restore
#line (110,40)-(110,62) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        // Parameter names are matched as strings against the table's parameters, so a misspelt
        // name fails only at run time.
        __builder.AddComponentParameter(__seq0, "Items", __arg0);
        __builder.AddComponentParameter(__seq1, "Hover", __arg1);
        __builder.AddComponentParameter(__seq2, "Striped", __arg2);
        __builder.AddComponentParameter(__seq3, "Bordered", __arg3);
        __builder.AddComponentParameter(__seq4, "Loading", __arg4);
        __builder.AddComponentParameter(__seq5, "LoadingProgressColor", __arg5);
        __builder.AddComponentParameter(__seq6, "HeaderContent", __arg6);
        __builder.AddComponentParameter(__seq7, "RowTemplate", __arg7);
        __builder.AddComponentParameter(__seq8, "NoRecordsContent", __arg8);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Opens a text field with its label, required flag and Text/TextChanged pair. Helpers _2
        /// and _3 do the same for the other two fields.
        /// </summary>
        public static void CreateMudTextField_1<
        #nullable restore
#line (120,28)-(120,32) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.String __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.String> __arg3)
        {
        __builder.OpenComponent<global::MudBlazor.MudTextField<
#nullable restore
#line (120,28)-(120,32) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Label", __arg0);
        __builder.AddComponentParameter(__seq1, "Required", __arg1);
        // Binding Text with TextChanged passes the user's input through as a plain string.
        __builder.AddComponentParameter(__seq2, "Text", __arg2);
        __builder.AddComponentParameter(__seq3, "TextChanged", __arg3);
        __builder.CloseComponent();
        }
        public static void CreateMudTextField_2<
        #nullable restore
#line (124,28)-(124,32) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.String __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.String> __arg3)
        {
        __builder.OpenComponent<global::MudBlazor.MudTextField<
#nullable restore
#line (124,28)-(124,32) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Label", __arg0);
        __builder.AddComponentParameter(__seq1, "Required", __arg1);
        __builder.AddComponentParameter(__seq2, "Text", __arg2);
        __builder.AddComponentParameter(__seq3, "TextChanged", __arg3);
        __builder.CloseComponent();
        }
        public static void CreateMudTextField_3<
        #nullable restore
#line (128,28)-(128,32) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.String __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.String> __arg3)
        {
        __builder.OpenComponent<global::MudBlazor.MudTextField<
#nullable restore
#line (128,28)-(128,32) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Label", __arg0);
        __builder.AddComponentParameter(__seq1, "Required", __arg1);
        __builder.AddComponentParameter(__seq2, "Text", __arg2);
        __builder.AddComponentParameter(__seq3, "TextChanged", __arg3);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Opens one select item with its value and display fragment. Helper _4 takes the int Ids
        /// for the chart select, and _5 to _8 take the currency strings.
        /// </summary>
        public static void CreateMudSelectItem_4<
        #nullable restore
#line (130,35)-(130,39) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Int32 __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::MudBlazor.MudSelectItem<
#nullable restore
#line (130,35)-(130,39) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        // Value is what the enclosing select reports through ValueChanged when this item is
        // picked.
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
        __builder.CloseComponent();
        }
        public static void CreateMudSelectItem_5<
        #nullable restore
#line (167,35)-(167,39) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::MudBlazor.MudSelectItem<
#nullable restore
#line (167,35)-(167,39) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
        __builder.CloseComponent();
        }
        public static void CreateMudSelectItem_6<
        #nullable restore
#line (168,35)-(168,39) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::MudBlazor.MudSelectItem<
#nullable restore
#line (168,35)-(168,39) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
        __builder.CloseComponent();
        }
        public static void CreateMudSelectItem_7<
        #nullable restore
#line (169,35)-(169,39) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::MudBlazor.MudSelectItem<
#nullable restore
#line (169,35)-(169,39) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
        __builder.CloseComponent();
        }
        public static void CreateMudSelectItem_8<
        #nullable restore
#line (170,35)-(170,39) "BankAccountsPage.razor"
T

        #line default
        #nullable disable
        >(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::MudBlazor.MudSelectItem<
#nullable restore
#line (170,35)-(170,39) "BankAccountsPage.razor"
T

#line default
#nullable disable
        >>(seq);
        __builder.AddComponentParameter(__seq0, "Value", __arg0);
        __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
