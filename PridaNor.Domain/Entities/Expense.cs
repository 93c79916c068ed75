/*
 * One spending record of a company, soft-deletable. It must name an ExpenseCategory and may name a
 * Contact. Amount and TaxAmount are stored separately, and nothing here derives one from the
 * other. The navigation properties hold the category and contact rows behind those two ids.
 */
using PridaNor.Domain.Enums;
using PridaNor.Domain.Interfaces;

namespace PridaNor.Domain.Entities;

public class Expense : BaseEntity, ICompanyEntity, ISoftDeletable
{
    public int CompanyId { get; set; }
    public int ExpenseCategoryId { get; set; }
    public int? ContactId { get; set; }
    public DateTime Date { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public int? TaxCodeId { get; set; }
    public decimal TaxAmount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public int? AccountId { get; set; }
    public int? BankAccountId { get; set; }
    public string? ReceiptPath { get; set; }
    public bool IsReimbursable { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }

    public ExpenseCategory? ExpenseCategory { get; set; }
    public Contact? Contact { get; set; }
}
