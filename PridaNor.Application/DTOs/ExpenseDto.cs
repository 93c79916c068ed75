/*
 * Immutable record that carries one expense, pairing category and contact ids with nullable
 * display names.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

/// <summary>
/// Tax is held as its own amount, beside Amount.
/// </summary>
public record ExpenseDto(
    int Id,
    int ExpenseCategoryId,
    string? CategoryName,
    int? ContactId,
    string? ContactName,
    DateTime Date,
    string? Description,
    decimal Amount,
    int? TaxCodeId,
    decimal TaxAmount,
    PaymentMethod PaymentMethod,
    int? AccountId,
    int? BankAccountId,
    string? ReceiptPath,
    bool IsReimbursable);
