/*
 * Covers the contact, invoice, payment and expense pages. The tests check which contacts and
 * payments each list shows, required-field validation with Save disabled, GST arithmetic on
 * invoice lines, and unique numbering when two invoice forms save. ContactsAsync seeds one active
 * customer and one active vendor for the list, invoice and payment tests. Each test reads the
 * saved rows back from the database to check what the page stored.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Xunit;
using PridaNor.Domain.Entities;
using Contact = PridaNor.Domain.Entities.Contact;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using PridaNor.Web.Components.Pages;

namespace PridaNor.Tests.Web;

public class SalesPurchasesPageTests : WebTestBase
{
    private PridaNorDbContext Db => Get<PridaNorDbContext>();

    private async Task<(Contact Customer, Contact Vendor)> ContactsAsync()
    {
        var customer = new Contact { Name = "Lim Trading", ContactType = ContactType.Customer, IsActive = true, Email = "ap@lim.sg" };
        var vendor = new Contact { Name = "Koh Supplies", ContactType = ContactType.Vendor, IsActive = true };
        // Saving both contacts in one call gives them ids before the tests refer to them.
        Db.AddRange(customer, vendor);
        await Db.SaveChangesAsync();
        return (customer, vendor);
    }

    [Fact]
    public async Task Customer_and_vendor_lists_show_only_their_own_kind()
    {
        await ContactsAsync();
        var customers = Render<CustomersPage>();
        customers.WaitForAssertion(() => Assert.Contains("Lim Trading", customers.Markup));
        // The customer list must leave out the vendor, and the vendor list must leave out the
        // customer.
        Assert.DoesNotContain("Koh Supplies", customers.Markup);
        var vendors = Render<VendorsPage>();
        vendors.WaitForAssertion(() => Assert.Contains("Koh Supplies", vendors.Markup));
        Assert.DoesNotContain("Lim Trading", vendors.Markup);
    }

    [Fact]
    public async Task Contact_form_saves_a_vendor_from_the_type_in_the_link_but_not_without_a_name()
    {
        var nav = Get<Microsoft.AspNetCore.Components.NavigationManager>();
        // The type in the query string, not a field on the form, makes the new contact a vendor.
        nav.NavigateTo("/contacts/new?type=Vendor");
        var cut = Render<ContactFormPage>();
        // The form loads asynchronously, so typing waits until the Email field exists.
        cut.WaitForAssertion(() => Type(cut, "Email", "sales@koh.sg"));
        Validate(cut);
        Assert.Contains("Name is required", cut.Markup);
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Type(cut, "Name", "Koh Supplies");
        Click(cut, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Contact created successfully.", Snacks));
        var saved = await Db.Contacts.SingleAsync(c => c.Name == "Koh Supplies");
        // The stored type comes from the link and the email from the field.
        Assert.Equal((ContactType.Vendor, "sales@koh.sg"), (saved.ContactType, saved.Email));
    }

    [Theory]
    [InlineData("Sales", InvoiceType.Sales)]
    [InlineData("Purchase", InvoiceType.Purchase)]
    public async Task Invoice_form_adds_9_percent_gst_per_line_and_saves_but_not_without_an_issue_date(string typeStr, InvoiceType type)
    {
        var (customer, vendor) = await ContactsAsync();
        // A sales invoice uses the customer and a purchase invoice uses the vendor.
        var contact = type == InvoiceType.Sales ? customer : vendor;
        // SR is the tax code whose 9 percent the totals below rely on.
        var sr = await Db.TaxCodes.SingleAsync(t => t.Code == "SR");
        var revenue = await Db.Accounts.Where(a => a.AccountType == AccountType.Revenue).OrderBy(a => a.Code).FirstAsync();

        // This form is rendered before the first one saves, so any number it prepared on opening
        // would clash with the first invoice's number.
        var other = Render<InvoiceFormPage>(ps => ps.Add(p => p.TypeStr, typeStr)); // a second form open at the same time
        var cut = Render<InvoiceFormPage>(ps => ps.Add(p => p.TypeStr, typeStr));
        // Picking the account waits for the form's options to load.
        cut.WaitForAssertion(() => Pick(cut, "Account", revenue.Id));
        // The unnamed numeric fields are set by position: 2 into the first and 50 into the second,
        // giving a line of 2 × 50 = 100.
        Number<decimal>(cut, null!, "2", 0);
        Number<decimal>(cut, null!, "50", 1);
        Pick<int?>(cut, "Tax", sr.Id);
        // At 9 percent, 100 gives 9.00 tax and a total of 109.00.
        cut.WaitForAssertion(() => Assert.Contains("<strong>Tax Total:</strong> 9.00", cut.Markup));
        Assert.Contains("<strong>Total:</strong> 109.00", cut.Markup);

        Validate(cut);
        Assert.Contains("Contact is required", cut.Markup); // the select holds 0 until one is picked
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Pick(cut, "Contact", contact.Id);
        // Clearing the issue date after the contact is picked leaves that required field as the
        // only one unmet.
        Date(cut, "Issue Date", null);
        Validate(cut);
        Assert.Contains("Issue date is required", cut.Markup);
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Date(cut, "Issue Date", DateTime.Today);
        Click(cut, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Invoice created successfully.", Snacks));
        var invoice = await Db.Invoices.Include(i => i.Lines).SingleAsync();
        // For either invoice type, the stored SubTotal 100, TaxTotal 9 and Total 109 match what
        // the form showed.
        Assert.Equal((type, 100m, 9m, 109m), (invoice.InvoiceType, invoice.SubTotal, invoice.TaxTotal, invoice.Total));

        // Which list is rendered depends on the invoice type; it must show the new number and the
        // contact's name.
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> list = type == InvoiceType.Sales ? Render<SalesInvoicesPage>() : Render<PurchaseInvoicesPage>();
        list.WaitForAssertion(() => Assert.Contains(invoice.InvoiceNumber, list.Markup));
        Assert.Contains(contact.Name, list.Markup);

        // The form opened together with the first takes the next number when it saves.
        other.WaitForAssertion(() => Pick(other, "Account", revenue.Id));
        Pick(other, "Contact", contact.Id);
        Click(other, "Save");
        // Two distinct numbers across the stored invoices means the second form did not reuse the
        // first one's number.
        other.WaitForAssertion(() => Assert.Equal(2, Fresh(db => db.Invoices.Select(i => i.InvoiceNumber).Distinct().Count())));
    }

    [Fact]
    public async Task Editing_an_invoice_recomputes_its_totals_and_saves_them()
    {
        var (customer, _) = await ContactsAsync();
        var sr = await Db.TaxCodes.SingleAsync(t => t.Code == "SR");
        var revenue = await Db.Accounts.Where(a => a.AccountType == AccountType.Revenue).OrderBy(a => a.Code).FirstAsync();
        // The seeded invoice holds one line of 1 × 100 with 9 tax, for a total of 109.
        var invoice = new Invoice { InvoiceNumber = "INV-5", InvoiceType = InvoiceType.Sales, Contact = customer, IssueDate = DateTime.Today, DueDate = DateTime.Today, SubTotal = 100, TaxTotal = 9, Total = 109,
            Lines = [new() { AccountId = revenue.Id, Quantity = 1, UnitPrice = 100, Amount = 100, TaxCodeId = sr.Id, TaxAmount = 9 }] };
        Db.Add(invoice);
        await Db.SaveChangesAsync();

        var cut = Render<InvoiceFormPage>(ps => ps.Add(p => p.Id, invoice.Id));
        cut.WaitForAssertion(() => Number<decimal>(cut, null!, "3", 0));
        cut.WaitForAssertion(() => Assert.Contains("<strong>Total:</strong> 327.00", cut.Markup));
        Click(cut, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Invoice updated successfully.", Snacks));
        // Reloading replaces the tracked values with the ones the page saved.
        await Db.Entry(invoice).ReloadAsync();
        Assert.Equal((300m, 27m, 327m), (invoice.SubTotal, invoice.TaxTotal, invoice.Total));
    }

    [Fact]
    public async Task Payment_lists_split_payments_by_the_type_of_their_invoice()
    {
        var (customer, vendor) = await ContactsAsync();
        // Each payment belongs to an invoice of a different type and has a distinct amount, so
        // each list can be checked for one amount and the absence of the other.
        Db.AddRange(
            new Payment { Amount = 321.45m, PaymentDate = DateTime.Today, Status = PaymentStatus.Completed, Invoice = new Invoice { InvoiceNumber = "INV-7", InvoiceType = InvoiceType.Sales, Contact = customer, IssueDate = DateTime.Today, DueDate = DateTime.Today } },
            new Payment { Amount = 654.32m, PaymentDate = DateTime.Today, Status = PaymentStatus.Cleared, Invoice = new Invoice { InvoiceNumber = "BILL-7", InvoiceType = InvoiceType.Purchase, Contact = vendor, IssueDate = DateTime.Today, DueDate = DateTime.Today } });
        await Db.SaveChangesAsync();

        var received = Render<PaymentsReceivedPage>();
        received.WaitForAssertion(() => Assert.Contains("321.45", received.Markup));
        Assert.DoesNotContain("654.32", received.Markup);
        var made = Render<PaymentsMadePage>();
        made.WaitForAssertion(() => Assert.Contains("654.32", made.Markup));
        Assert.DoesNotContain("321.45", made.Markup);
    }

    [Fact]
    public async Task Expense_form_records_an_expense_that_the_list_shows_but_not_without_a_description()
    {
        // Any existing category will do; its name is checked in the list later.
        var category = await Db.ExpenseCategories.OrderBy(c => c.Id).FirstAsync();
        var cut = Render<ExpenseFormPage>();
        cut.WaitForAssertion(() => Pick(cut, "Category", category.Id));
        // Amount is filled but Description is not, so validation fails on the description alone.
        Number<decimal>(cut, "Amount", "45.60");
        Validate(cut);
        Assert.Contains("Description is required", cut.Markup);
        Assert.True(Button(cut, "Save").HasAttribute("disabled"));

        Type(cut, "Description", "Taxi to client");
        Click(cut, "Save");
        // A successful save navigates to the expenses list.
        cut.WaitForAssertion(() => Assert.EndsWith("/expenses", Uri));
        Assert.Equal(45.60m, (await Db.Expenses.SingleAsync()).Amount);

        var list = Render<ExpensesPage>();
        list.WaitForAssertion(() => Assert.Contains("Taxi to client", list.Markup));
        Assert.Contains(category.Name, list.Markup);
    }
}
